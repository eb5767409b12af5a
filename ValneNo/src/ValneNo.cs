/*
 * Command-line tool that runs one SQL statement against SQL Server and writes the outcome to
 * standard output. Main finds a mode keyword among the arguments and turns each remaining argument
 * into text through DecodeArg, which handles file indirection, plain text or base64. It then picks
 * the connection string by its keywords and joins the rest into the query, which CleanSqlText and
 * EnsureDecodedSql normalise. OpenConnectionWithFallback rewrites the connection string and
 * retries local aliases on connection failures, and Main prints an affected-row count, a scalar or
 * JSON. Errors go to standard error with exit code 1, and a watchdog ends the process after 60
 * seconds.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

// Simple C# utility to execute SQL queries directly on SQL Server
// without requiring PowerShell modules (SqlServer, System.Data.SqlClient).
// Compile with: csc /reference:System.Data.dll .\src\ValneNo.cs

class ValneNo
{
    /// <summary>
    /// Returns 0 after printing a result, and 1 on usage errors, missing input, any caught
    /// exception or watchdog expiry. Results go to stdout without a trailing newline, and
    /// diagnostics go to stderr.
    /// </summary>
    static int Main(string[] args)
    {
        // Hard watchdog - kill the process if it runs longer than 60 seconds total
        System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state) {
            // The pool thread sleeps apart from the main work, so Environment.Exit ends the
            // process even while a connect or query call is blocked. If Main finishes first, the
            // process exits and this background thread dies with it.
            System.Threading.Thread.Sleep(60000);
            Console.Error.WriteLine("Error: ValneNo watchdog hard timeout (60s)");
            Environment.Exit(1);
        });

        // Mode stays "query" when no argument matches a keyword; "json", "execute" and "raw" are
        // accepted but reach the same JSON reader branch as "query".
        string mode = "query"; // default
        string connString = "";
        string query = "";

        try
        {
            // The count is checked before the mode keyword is removed, so a mode plus one payload
            // argument passes this check and leaves only one decoded argument.
            if (args == null || args.Length < 2)
            {
                Console.Error.WriteLine("Usage: ValneNo <connStringBase64> <queryBase64> [mode]");
                return 1;
            }

            // Find mode keyword anywhere in arguments (query, json, nonquery, batch, scalar, execute, raw)
            int modeIdx = -1;
            for (int i = 0; i < args.Length; i++)
            {
                string trimmed = args[i].Trim();
                // Only the first argument equal to a keyword, after trimming and in any case, is
                // taken as the mode; a later match stays in the list and is decoded as data.
                if (trimmed.Equals("query", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("json", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("nonquery", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("batch", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("scalar", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("execute", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals("raw", StringComparison.OrdinalIgnoreCase))
                {
                    mode = trimmed.ToLowerInvariant();
                    modeIdx = i;
                    break;
                }
            }

            // Decode arguments, skipping the mode keyword
            List<string> decodedArgs = new List<string>();
            // Decoding keeps the argument order, which matters because the query pieces are later
            // joined in this order.
            for (int i = 0; i < args.Length; i++)
            {
                if (i != modeIdx)
                {
                    decodedArgs.Add(DecodeArg(args[i]));
                }
            }

            // Discover conn string and query in any order (handles multiple shifts in PowerShell)
            int connIdx = -1;
            for (int i = 0; i < decodedArgs.Count; i++)
            {
                // The test is a substring search anywhere in the text, not only at its start, and
                // the first matching argument wins.
                string decodedArg = decodedArgs[i];
                // Check for standard SQL Server connection string keywords
                if (decodedArg.IndexOf("Server=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    decodedArg.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    decodedArg.IndexOf("Initial Catalog=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    decodedArg.IndexOf("Integrated Security=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    decodedArg.IndexOf("User Id=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    connString = decodedArg;
                    connIdx = i;
                    break;
                }
            }

            if (connIdx >= 0)
            {
                // Every other argument is appended in its original order with a newline between
                // pieces, so arguments conn, "SELECT 1" and "FROM t" give the query "SELECT
                // 1\nFROM t".
                for (int i = 0; i < decodedArgs.Count; i++)
                {
                    if (i != connIdx)
                    {
                        if (string.IsNullOrEmpty(query))
                            query = decodedArgs[i];
                        else
                            query = query + "\n" + decodedArgs[i];
                    }
                }
            }
            else
            {
                // Fallback: assume standard order (connString, query)
                if (decodedArgs.Count >= 2)
                {
                    // Without a recognisable connection string, the first two decoded arguments
                    // are used in order and any further ones are ignored.
                    connString = decodedArgs[0];
                    query = decodedArgs[1];
                }
                else if (decodedArgs.Count == 1)
                {
                    // A single argument becomes the query and leaves the connection string empty,
                    // so the check below fails with exit code 1.
                    query = decodedArgs[0];
                }
            }

            // Clean up the SQL query text and decode it from base64 if needed
            query = CleanSqlText(query);
            // A query that DecodeArg left as text, or that was assembled from several pieces, gets
            // one more base64 attempt here when it does not start with a known SQL keyword.
            query = EnsureDecodedSql(query);

            if (string.IsNullOrEmpty(connString) || string.IsNullOrEmpty(query))
            {
                Console.Error.WriteLine("Error: Missing connection string or query");
                return 1;
            }

            // Open connection, falling back to local server aliases if it fails
            using (SqlConnection conn = OpenConnectionWithFallback(connString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // Command timeouts are in seconds: 30 for batch mode, 45 when the query
                    // contains any of the three listed markers, and 15 otherwise. A scalar query
                    // mentioning REPORT gets 45, while a batch containing REPORT stays at 30
                    // because the batch test comes first.
                    int timeout = 15;
                    if (mode.Equals("batch", StringComparison.OrdinalIgnoreCase)) {
                        timeout = 30;
                    } else if (query.IndexOf("REPORT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        query.IndexOf("DayDtl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        query.IndexOf("TRANSACTION_DTL", StringComparison.OrdinalIgnoreCase) >= 0) {
                        timeout = 45;
                    }
                    cmd.CommandTimeout = timeout;
                    
                    // For batch mode, execute without lock timeout prepending to prevent client-server stream mismatch
                    if (!mode.Equals("batch", StringComparison.OrdinalIgnoreCase) && query.IndexOf("LOCK_TIMEOUT", StringComparison.OrdinalIgnoreCase) < 0) {
                        // The prefix makes the server give up on a blocked lock after 4000 ms
                        // instead of waiting up to the command timeout. It is skipped when the
                        // query already mentions LOCK_TIMEOUT, so the query's own setting is the
                        // only one.
                        cmd.CommandText = "SET LOCK_TIMEOUT 4000;\n" + query;
                    } else {
                        cmd.CommandText = query;
                    }

                    if (mode.Equals("nonquery", StringComparison.OrdinalIgnoreCase) || mode.Equals("batch", StringComparison.OrdinalIgnoreCase))
                    {
                        // ExecuteNonQuery gives the affected-row total for the whole command text;
                        // text that runs only statements reporting no row count yields -1, which
                        // is printed as is.
                        int affected = cmd.ExecuteNonQuery();
                        Console.Out.Write(affected.ToString());
                        return 0;
                    }
                    else if (mode.Equals("scalar", StringComparison.OrdinalIgnoreCase))
                    {
                        // ExecuteScalar reads only the first column of the first row. No rows
                        // gives null and prints nothing, while a database NULL prints as an empty
                        // string through DBNull's ToString.
                        object result = cmd.ExecuteScalar();
                        Console.Out.Write(result != null ? result.ToString() : "");
                        return 0;
                    }
                    else
                    {
                        // Query mode - output JSON array
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Only the first result set is read; later result sets from a
                            // multi-statement query are not output.
                            StringBuilder sb = new StringBuilder();
                            bool queryReturnedRows = false;

                            // A single column whose name starts with "JSON_", as SQL Server names
                            // FOR JSON output, or that contains "item" or "exists_flag", is
                            // treated as one text split over rows. The values are concatenated
                            // without separators and NULLs are skipped. The name tests are
                            // case-sensitive.
                            if (reader.FieldCount == 1 && (reader.GetName(0).StartsWith("JSON_") || reader.GetName(0).Contains("item") || reader.GetName(0).Contains("exists_flag")))
                            {
                                // Multiple JSON fragments or exists flag should be concatenated
                                while (reader.Read())
                                {
                                    if (!reader.IsDBNull(0))
                                        sb.Append(reader.GetValue(0).ToString());
                                }
                                queryReturnedRows = true;
                            }
                            else if (query.IndexOf("FOR JSON", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Concat all non-null values of all rows
                                while (reader.Read())
                                {
                                    // For other FOR JSON result shapes, every non-null cell of
                                    // every row is concatenated in column order, again with no
                                    // separator.
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        if (!reader.IsDBNull(i))
                                            sb.Append(reader.GetValue(i).ToString());
                                    }
                                }
                                queryReturnedRows = true;
                            }
                            else
                            {
                                // Any other result becomes an array of objects keyed by column
                                // name. Two rows of (id int, name nvarchar) give
                                // [{"id":1,"name":"a"},{"id":2,"name":"b"}], and duplicate column
                                // names are written twice within one object.
                                sb.Append("[");
                                bool firstRow = true;
                                while (reader.Read())
                                {
                                    if (!firstRow) sb.Append(",");
                                    firstRow = false;
                                    sb.Append("{");
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        if (i > 0) sb.Append(",");
                                        string name = reader.GetName(i);
                                        sb.Append("\"").Append(EscapeJson(name)).Append("\":");

                                        // DBNull is tested first and becomes JSON null, so no type
                                        // conversion is attempted on it.
                                        if (reader.IsDBNull(i))
                                        {
                                            sb.Append("null");
                                        }
                                        else
                                        {
                                            object val = reader.GetValue(i);
                                            // Only these CLR types are written as bare JSON
                                            // values, numbers in the invariant culture so that a
                                            // decimal comma never reaches the JSON. Dates, GUIDs
                                            // and byte arrays are quoted through ToString.
                                            if (val is bool)
                                                sb.Append(((bool)val) ? "true" : "false");
                                            else if (val is int || val is long || val is short || val is byte || val is decimal || val is double || val is float)
                                                sb.Append(Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture));
                                            else
                                                sb.Append("\"").Append(EscapeJson(val.ToString())).Append("\"");
                                        }
                                    }
                                    sb.Append("}");
                                }
                                sb.Append("]");
                                queryReturnedRows = true;
                            }
                            
                            string jsonOut = sb.ToString();
                            // Only the two concatenating branches can produce an empty string, and
                            // since every branch sets the flag, an empty concatenation is printed
                            // as "[]".
                            if (string.IsNullOrEmpty(jsonOut))
                            {
                                jsonOut = queryReturnedRows ? "[]" : "";
                            }
                            Console.Out.Write(jsonOut);
                            return 0;
                        }
                    }
                }
            }
        }
        catch (SqlException sqlEx)
        {
            // The message shows the cleaned query without the LOCK_TIMEOUT prefix, cut to its
            // first 100 characters.
            string queryFragment = string.IsNullOrEmpty(query) ? "" : " (Query: " + (query.Length > 100 ? query.Substring(0, 100) : query) + ")";
            Console.Error.WriteLine("SQL_ERROR: " + sqlEx.Message + queryFragment);
            return 1;
        }
        catch (Exception ex)
        {
            // Non-SQL failures use the same SQL_ERROR prefix, with one level of inner exception
            // message appended after an arrow, so callers can parse both kinds alike.
            string msg = ex.Message;
            if (ex.InnerException != null) msg += " -> " + ex.InnerException.Message;
            string queryFragment = string.IsNullOrEmpty(query) ? "" : " (Query: " + (query.Length > 100 ? query.Substring(0, 100) : query) + ")";
            Console.Error.WriteLine("SQL_ERROR: " + msg + queryFragment);
            return 1;
        }
    }

    /// <summary>
    /// This runs on every decoded argument, connection strings included, and again on the final
    /// query. The listed characters are trimmed only at the two ends, but the quote replacements
    /// apply everywhere, inside string literals too: "‘x’" becomes "'x'" and a backtick becomes a
    /// single quote.
    /// </summary>
    static string CleanSqlText(string sql)
    {
        if (string.IsNullOrEmpty(sql)) return "";
        // Trim null bytes, zero-width characters, and standard whitespace
        sql = sql.Trim('\uFEFF', '\u200B', '\u200C', '\u200D', '\0', '\r', '\n', ' ', '\t');
        // Fix smart quotes that break SqlCommand
        sql = sql.Replace('‘', '\'')
                 .Replace('’', '\'')
                 .Replace('“', '"')
                 .Replace('”', '"')
                 .Replace('`', '\'');
        return sql;
    }

    /// <summary>
    /// Decides whether text is already plain SQL by its first keyword, case-insensitively through
    /// ToUpperInvariant. Leading whitespace, BOM, zero-width space, NUL, '-' and '/' characters are
    /// skipped first, so "-- SELECT 1" passes.
    /// </summary>
    static bool IsSqlText(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        string trimmed = s.TrimStart('\uFEFF', '\u200B', '\0', ' ', '\t', '\r', '\n', '-', '/');
        if (trimmed.Length == 0) return false;
        // A line break or tab after the keyword counts as the space, so "SELECT\nid" is SQL, while
        // "SELECT*" fails this check and is tried as base64 first.
        string up = trimmed.ToUpperInvariant().Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        return up.StartsWith("SET ") ||
               up.StartsWith("SELECT ") ||
               up.StartsWith("IF ") ||
               up.StartsWith("INSERT ") ||
               up.StartsWith("UPDATE ") ||
               up.StartsWith("DELETE ") ||
               up.StartsWith("CREATE ") ||
               up.StartsWith("ALTER ") ||
               up.StartsWith("DROP ") ||
               up.StartsWith("EXEC ") ||
               up.StartsWith("BEGIN ") ||
               up.StartsWith("WITH ") ||
               up.StartsWith("DECLARE ") ||
               up.StartsWith("MERGE ") ||
               up.StartsWith("TRUNCATE ") ||
               up.StartsWith("USE ") ||
               up.StartsWith("GRANT ") ||
               up.StartsWith("REVOKE ") ||
               up.StartsWith("PRINT ");
    }

    /// <summary>
    /// Every path returns cleaned text: the SQL as given, its base64 decoding when that yields
    /// non-empty text, or the original text when decoding fails.
    /// </summary>
    static string EnsureDecodedSql(string sql)
    {
        if (string.IsNullOrEmpty(sql)) return "";
        string trimmed = sql.Trim();
        if (IsSqlText(trimmed)) return CleanSqlText(trimmed);
        // If it doesn't look like valid SQL, check if it's base64 encoded!
        string decoded = TryDecodeBase64(trimmed);
        if (!string.IsNullOrEmpty(decoded)) {
            return CleanSqlText(decoded);
        }
        return CleanSqlText(trimmed);
    }

    /// <summary>
    /// Returns "" for input shorter than four characters after whitespace removal, or for anything
    /// Convert.FromBase64String rejects. Any accepted input yields text, because UTF-8 decoding
    /// replaces invalid bytes rather than throwing.
    /// </summary>
    static string TryDecodeBase64(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        // Remove whitespace and newlines
        string cleaned = Regex.Replace(input.Trim(), @"\s+", "");
        if (cleaned.Length < 4) return "";
        // Fix Base64 padding
        int mod = cleaned.Length % 4;
        if (mod == 2) cleaned += "==";
        else if (mod == 3) cleaned += "=";
        else if (mod == 1) cleaned = cleaned.Substring(0, cleaned.Length - 1);

        try {
            byte[] bytes = Convert.FromBase64String(cleaned);
            return System.Text.Encoding.UTF8.GetString(bytes);
        } catch {
            return "";
        }
    }

    /// <summary>
    /// Turns one argument into text by trying file indirection, then plain connection string or
    /// SQL, then base64, and cleans the result. File contents are decoded again recursively, so a
    /// file may hold base64 or another file reference.
    /// </summary>
    static string DecodeArg(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        string trimmed = input.Trim();
        // Handle file indirection for argument (e.g. "@C:\path\to\file")
        if (trimmed.StartsWith("@"))
        {
            // Surrounding quotes are stripped from the path. When the file is missing or cannot be
            // read, the "@..." text itself falls through to the checks below.
            string filePath = trimmed.Substring(1).Trim('"', '\'');
            if (File.Exists(filePath))
            {
                try {
                    string content = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    return DecodeArg(content); // Re-decode content from file
                } catch (Exception ex) {
                    Console.Error.WriteLine("Error reading argument file: " + ex.Message);
                }
            }
        }
        // Handle raw file path as output by PowerShell for long payloads
        else if (File.Exists(trimmed) && (trimmed.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || trimmed.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)))
        {
            // A bare existing path is read only when it ends in .tmp or .sql, so other existing
            // file names are treated as data.
            try {
                string content = File.ReadAllText(trimmed, System.Text.Encoding.UTF8);
                return DecodeArg(content);
            } catch (Exception ex) {
                Console.Error.WriteLine("Error reading argument file: " + ex.Message);
            }
        }
        // If it already looks like standard connection string or SQL query, return it directly
        string upperTrimmed = trimmed.ToUpperInvariant();
        // Unlike Main's substring test, these connection keywords must start the text; matching
        // text is returned without any base64 attempt.
        if (upperTrimmed.StartsWith("SERVER=") ||
            upperTrimmed.StartsWith("DATA SOURCE=") ||
            upperTrimmed.StartsWith("INITIAL CATALOG=") ||
            upperTrimmed.StartsWith("INTEGRATED SECURITY=") ||
            upperTrimmed.StartsWith("USER ID=") ||
            IsSqlText(trimmed))
        {
            return CleanSqlText(trimmed);
        }
        // Attempt base64 decode
        string decoded = TryDecodeBase64(trimmed);
        // When decoding fails, the trimmed text is returned cleaned, so undecodable input reaches
        // Main as query text rather than as an error.
        if (!string.IsNullOrEmpty(decoded))
        {
            return CleanSqlText(decoded);
        }
        return CleanSqlText(trimmed);
    }


    /// <summary>
    /// Normalises the connection string and opens it. Only certain SqlExceptions against a local
    /// server lead to trying fixed local aliases, each with a 1-second connect timeout, and the
    /// first one that opens is returned. The caller owns and disposes the returned connection.
    /// </summary>
    static SqlConnection OpenConnectionWithFallback(string connString)
    {
        // Parse connect timeout from connection string, default to 2s for CLI extreme speed
        int connectTimeout = 2;
        // Only a given timeout from 1 to 5 seconds is kept; "Connect Timeout=30" or 0 falls back
        // to 2. The rewrite below also renames "Connection Timeout" to "Connect Timeout".
        Match timeoutMatch = Regex.Match(connString, @"Connect(?:ion)?\s*Timeout=(\d+)", RegexOptions.IgnoreCase);
        if (timeoutMatch.Success)
        {
            int parsed;
            if (int.TryParse(timeoutMatch.Groups[1].Value, out parsed) && parsed > 0 && parsed <= 5)
            {
                connectTimeout = parsed;
            }
        }

        // Enforce fast connect timeout
        connString = Regex.Replace(connString, @"Connect(?:ion)?\s*Timeout=\d+", "Connect Timeout=" + connectTimeout, RegexOptions.IgnoreCase);
        // This Contains check and those below are case-sensitive. The regex above already wrote
        // the key as "Connect Timeout", so a timeout given in any case is found and not added
        // twice.
        if (!connString.Contains("Connect Timeout") && !connString.Contains("Connection Timeout"))
        {
            connString = connString.TrimEnd(';') + ";Connect Timeout=" + connectTimeout + ";";
        }
        // Enforce disabled pooling, a fixed packet size, and standard TrustServerCertificate for local SQL Express / TCP
        connString = Regex.Replace(connString, @"Pooling\s*=\s*true", "Pooling=false", RegexOptions.IgnoreCase);
        // Pooling=true in any case was rewritten to false. The other keys are appended only when
        // their exact spelling is absent, after trimming trailing semicolons so no empty segment
        // is produced.
        if (!connString.Contains("Pooling")) { connString = connString.TrimEnd(';') + ";Pooling=false;"; }
        if (!connString.Contains("Packet Size")) { connString = connString.TrimEnd(';') + ";Packet Size=4096;"; }
        // A string with no Encrypt key gets Encrypt=False and TrustServerCertificate=True. With
        // Encrypt set to false or no, only TrustServerCertificate=True is added, and other Encrypt
        // values are left unchanged.
        if (!connString.Contains("Encrypt")) { connString = connString.TrimEnd(';') + ";Encrypt=False;TrustServerCertificate=True;"; }
        else if (!connString.Contains("TrustServerCertificate") && Regex.IsMatch(connString, @"(?:^|;)\s*Encrypt\s*=\s*(?:false|no)\s*(?:;|$)", RegexOptions.IgnoreCase)) { connString = connString.TrimEnd(';') + ";TrustServerCertificate=True;"; }
        if (!connString.Contains("Application Name")) { connString = connString.TrimEnd(';') + ";Application Name=WeltaVel-CLI;"; }

        try
        {
            SqlConnection conn = new SqlConnection(connString);
            conn.Open();
            return conn;
        }
        catch (SqlException ex)
        {
            // Retry is decided from message text and error numbers. A message mentioning timeout,
            // handshake, network-related or database-open failures, or one of the listed numbers,
            // qualifies; any other SqlException is rethrown at once.
            bool isTimeoutOrTransient =
                ex.Message.IndexOf("pre-login handshake", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ex.Message.IndexOf("handshake acknowledgement", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ex.Message.IndexOf("Timeout", StringComparison.OrdinalIgnoreCase) >= 0;

            bool isConnectionFailureOrDbMissing =
                isTimeoutOrTransient ||
                ex.Number == 53 || ex.Number == 40 || ex.Number == 26 || ex.Number == 4060 || ex.Number == -1 ||
                ex.Message.IndexOf("network-related", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ex.Message.IndexOf("Cannot open database", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ex.Message.IndexOf("Could not open a connection", StringComparison.OrdinalIgnoreCase) >= 0;

            if (isConnectionFailureOrDbMissing)
            {
                // Match the Server or Data Source keyword
                Match serverMatch = Regex.Match(connString, @"(?:Server|Data Source)=([^;]+)", RegexOptions.IgnoreCase);
                if (serverMatch.Success)
                {
                    string server = serverMatch.Groups[1].Value.Trim();
                    string machineName = Environment.MachineName;

                    bool isLocal = server.Equals(machineName, StringComparison.OrdinalIgnoreCase) ||
                                   server.StartsWith(machineName + "\\", StringComparison.OrdinalIgnoreCase) ||
                                   server.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                                   server.StartsWith(".\\", StringComparison.OrdinalIgnoreCase) ||
                                   server.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                                   server.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase) ||
                                   server.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                                   server.StartsWith("127.0.0.1\\", StringComparison.OrdinalIgnoreCase);

                    if (isLocal)
                    {
                        // Force fast connect timeout (1s) for local fallbacks to prevent long stalls
                        string localConnString = Regex.Replace(connString, @"Connect(?:ion)?\s*Timeout=\d+", "Connect Timeout=1", RegexOptions.IgnoreCase);
                        // Only the server's own key=value is swapped, so a dot or the server's name
                        // elsewhere, such as in the database name or password, stays as it is.
                        string serverPart = serverMatch.Value;
                        string serverKey = serverPart.Substring(0, serverPart.IndexOf('=') + 1);
                        // Candidates are tried in this order: the loopback address, ".",
                        // localhost, the SQLEXPRESS instance by address and by ".", then the
                        // default and SQLEXPRESS named pipes through the np: prefix.
                        string[] fallbackConnStrings = new string[] {
                            localConnString.Replace(serverPart, serverKey + "127.0.0.1"),
                            localConnString.Replace(serverPart, serverKey + "."),
                            localConnString.Replace(serverPart, serverKey + "localhost"),
                            localConnString.Replace(serverPart, serverKey + "127.0.0.1\\SQLEXPRESS"),
                            localConnString.Replace(serverPart, serverKey + ".\\SQLEXPRESS"),
                            localConnString.Replace(serverPart, serverKey + "np:\\\\.\\pipe\\sql\\query"),
                            localConnString.Replace(serverPart, serverKey + "np:\\\\.\\pipe\\MSSQL$SQLEXPRESS\\sql\\query")
                        };

                        // Each failure is swallowed and the next candidate is tried, so a later
                        // alias can still succeed after earlier ones time out.
                        foreach (string fallbackConnString in fallbackConnStrings)
                        {
                            try
                            {
                                SqlConnection conn = new SqlConnection(fallbackConnString);
                                conn.Open();
                                return conn;
                            }
                            catch { }
                        }
                    }
                }
            }
            // Rethrows the original SqlException with its stack, so Main reports the first
            // connection error rather than a fallback's.
            throw;
        }
    }

    /// <summary>
    /// Used for both column names and string values; null or empty input returns "", so such a name
    /// yields an empty key.
    /// </summary>
    static string EscapeJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Backslashes are escaped first so the backslashes added later are not doubled. Other
        // control characters, which JSON forbids raw, become \u escapes.
        string escaped = s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        return Regex.Replace(escaped, "[\\x00-\\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
    }
}
