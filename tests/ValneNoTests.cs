using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>
    /// The SQL Server stand-in on port 1433, over a new SQLite file, for as long as the tests run.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process server;

        public SqlServerStandIn()
        {
            // A GUID in the file name gives each run a database file not used before.
            string database = Path.Combine(Path.GetTempPath(), "valneno-test-" + Guid.NewGuid().ToString("N") + ".db");
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "SqlServerStub.exe") + "\" \"" + database + "\"") { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 1433))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class ValneNoTests : IClassFixture<SqlServerStandIn>
    {
        private const string Connection = "Server=127.0.0.1;Database=pos;User Id=sa;Password=test";

        [Fact]
        public void WritesRowsAndReadsThemBackAsJson()
        {
            Assert.Equal("-1", Run(0, Connection, "CREATE TABLE dishes(id INTEGER, name TEXT, price REAL, note TEXT)", "nonquery"));
            // One INSERT of two rows gives a count of 2. The second name joins 'C:' with char(92),
            // a backslash, so the JSON has to escape both a quote and a backslash.
            Assert.Equal("2", Run(0, Connection, "INSERT INTO dishes VALUES (1, 'Soup \"of the day\"', 4.5, NULL), (2, 'C:' || char(92) || 'menu', 0.1, 'hot')", "nonquery"));
            // All three modes must print the same JSON. With LC_ALL set to a German culture, 4.5
            // and 0.1 must still come out with a decimal point.
            foreach (string mode in new[] { "query", "json", "raw" })
            {
                Assert.Equal("[{\"id\":1,\"name\":\"Soup \\\"of the day\\\"\",\"price\":4.5,\"note\":null},{\"id\":2,\"name\":\"C:\\\\menu\",\"price\":0.1,\"note\":\"hot\"}]",
                    Run(0, Connection, "SELECT id, name, price, note FROM dishes ORDER BY id", mode));
            }
            // With no mode argument and no rows, the output is an empty array.
            Assert.Equal("[]", Run(0, Connection, "SELECT id FROM dishes WHERE id > 99"));
        }

        [Fact]
        public void CountsChangedRowsAndReadsAScalar()
        {
            Run(0, Connection, "CREATE TABLE tickets(id INTEGER, done INTEGER)", "nonquery");
            Assert.Equal("3", Run(0, Connection, "INSERT INTO tickets VALUES (1, 0), (2, 0), (3, 0)", "nonquery"));
            // The batch answer adds the counts of both statements: rows 1 and 2 updated plus row 3
            // deleted gives 3.
            Assert.Equal("3", Run(0, Connection, "UPDATE tickets SET done = 1 WHERE id < 3; DELETE FROM tickets WHERE id = 3", "batch"));
            Assert.Equal("2", Run(0, Connection, "SELECT count(*) FROM tickets WHERE done = 1", "scalar"));
            // A scalar query that finds no row prints an empty string.
            Assert.Equal("", Run(0, Connection, "SELECT id FROM tickets WHERE id > 99", "scalar"));
        }

        [Fact]
        public void TakesArgumentsInBase64FromFilesAndInAnyOrder()
        {
            // The mode comes first here, and the connection and SQL are both in Base64; 40 + 2
            // prints 42.
            Assert.Equal("42", Run(0, "scalar", Base64(Connection), Base64("SELECT 40 + 2")));

            string argumentFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            // An argument starting with @ names a file, and here that file holds the SQL in
            // Base64.
            File.WriteAllText(argumentFile, Base64("SELECT 'from @file' AS source"));
            Assert.Equal("[{\"source\":\"from @file\"}]", Run(0, "@" + argumentFile, "json", Connection));

            string sqlFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
            File.WriteAllText(sqlFile, "SELECT 'from .sql' AS source");
            // A path ending in .sql is read as plain SQL; with no mode given, the result comes out
            // as JSON.
            Assert.Equal("[{\"source\":\"from .sql\"}]", Run(0, sqlFile, Connection));
        }

        [Fact]
        public void JoinsASingleJsonColumnRaw()
        {
            // Two rows of a single column named JSON_F52E are joined as they are: '[{"a":1},'
            // followed by '{"a":2}]' forms one array, printed without further wrapping.
            Assert.Equal("[{\"a\":1},{\"a\":2}]", Run(0, Connection, "SELECT '[{\"a\":1},' AS JSON_F52E UNION ALL SELECT '{\"a\":2}]'"));
        }

        [Fact]
        public void ReportsMissingArgumentsAndFailingSql()
        {
            string error;
            // Only a connection string and no SQL gives exit code 1 and usage text on standard
            // error.
            Run(1, out error, Connection);
            Assert.StartsWith("Usage: ValneNo", error);
            Run(1, out error, Connection, "SELECT * FROM no_such_table");
            Assert.StartsWith("SQL_ERROR: ", error);
            Assert.Contains("no such table: no_such_table", error);
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static string Run(int exitCode, params string[] args)
        {
            string error;
            return Run(exitCode, out error, args);
        }

        /// <summary>
        /// Runs ValneNo.exe as its users do and answers what it printed.
        /// </summary>
        private static string Run(int exitCode, out string error, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(SqlServerStandIn.Here, "ValneNo.exe") + "\"" + string.Concat(args.Select(a => " \"" + a.Replace("\"", "\\\"") + "\"")));
            info.UseShellExecute = false;
            // A culture that writes a decimal comma, which must not reach the JSON.
            info.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process valneNo = Process.Start(info))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so a full error pipe cannot block the child while the test waits on the other
                // stream.
                Task<string> errorText = valneNo.StandardError.ReadToEndAsync();
                string output = valneNo.StandardOutput.ReadToEnd();
                valneNo.WaitForExit();
                error = errorText.Result;
                // The failure message carries the exit code and standard error, so a failing run
                // shows why.
                Assert.True(exitCode == valneNo.ExitCode, "exit code " + valneNo.ExitCode + ": " + error);
                return output;
            }
        }
    }
}
