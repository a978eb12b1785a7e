//------------------------------------------------------------------------------
//
// Call ScriptDB.exe for each database on the specified server.
//
//------------------------------------------------------------------------------

using System;
using System.IO;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text.RegularExpressions;


namespace ScriptAllDBs
{
    /// <summary>
    /// Connects to a SQL Server instance, lists its user databases and runs ScriptDB.exe once for
    /// each, passing along the root path, server name, database name and any login. The argument
    /// count picks the authentication mode: two arguments mean Windows Authentication, and four add
    /// a login and password. That choice is applied to both the SMO connection and the SqlClient
    /// connection string. The connection test, the root-path check and the database query each stop
    /// the program with a message if they fail. A single Process object is reused, and each run's
    /// output is echoed to the console until its stream ends before the next database starts.
    /// </summary>
    class ScriptAllDBs
    {
        /// <summary>
        /// The logic to support the program.
        /// </summary>
        /// <param name="args">
        /// Path where the scripts will be written. Name of server. Where the
        /// program starts folders to contain database scripts. See ScriptDB.cs:
        /// 
        /// Optionally Login ID and password if Windows Authentication is not
        /// used.
        /// </param>
        private static void Main(string[] args)
        {
            // Any count other than two or four prints usage and exits, so the optional credentials
            // must be given together or not at all.
            if (2 != args.Length && 4 != args.Length)
            {
                PrintInstructions();
                return;
            }

            string root = args[0];
            string server = args[1];

            // Test connection before doing anything else.
            Microsoft.SqlServer.Management.Common.ServerConnection conn = new Microsoft.SqlServer.Management.Common.ServerConnection();

            if (4 == args.Length)
            {
                // Only the four-argument form changes LoginSecure; with two arguments the
                // connection keeps its default secure login.
                conn.LoginSecure = false;
                conn.Login = args[2];
                conn.Password = args[3];
            }

            conn.ServerInstance = server;

            Microsoft.SqlServer.Management.Smo.Server smoServer = new Microsoft.SqlServer.Management.Smo.Server(conn);

            try
            {
                // Initialize runs inside try so that an unreachable server or bad login ends the
                // program here, before the root path is checked or any ScriptDB run starts.
                smoServer.Initialize();
            }
            catch
            {
                Console.WriteLine("\nERROR: Connection to Server " + server.ToUpper() +
                         " failed\n");
                return;
            }

            // Test that the root path already exists. Otherwise, give up.
            if ( ! Directory.Exists(root) )
            {
                Console.WriteLine("\nERROR: the Path \"" + root + "\" does not exist\n");
                return;
            }

            // A second connection is described from the same server and credentials because the
            // database list is read through SqlClient rather than through the SMO object.
            SqlConnectionStringBuilder connStrBuilder = new SqlConnectionStringBuilder();
            connStrBuilder.DataSource = server;

            if (4 == args.Length)
            {
                connStrBuilder.IntegratedSecurity = false;
                connStrBuilder.UserID = args[2];
                connStrBuilder.Password = args[3];
            }
            else
            {
                connStrBuilder.IntegratedSecurity = true;
            }

            string szConnStr = connStrBuilder.ConnectionString;

            // The four system databases are excluded, and sorting by name makes the ScriptDB runs
            // happen in alphabetical order.
            string szSQL =
                @"SELECT    name " +
                "FROM    master.dbo.sysdatabases " +
                "WHERE    name " +
                     "NOT IN ( " +
                         "'master', " +
                         "'model', " +
                         "'msdb', " +
                         "'tempdb' " +
                         ") " +
                "ORDER BY    name";

            SqlConnection conn2 = new SqlConnection(szConnStr);

            conn2.Open();

            SqlCommand cmd = new SqlCommand(szSQL, conn2);
            SqlDataReader rdr = null;

            try
            {
                rdr = cmd.ExecuteReader();
            }
            catch
            {
                Console.WriteLine(
                    "Unable to retrieve list of databases from server " +
                    server.ToUpper());
                return;
            }

            // StartInfo is set once here; only Arguments changes on each pass of the loop below.
            Process p = new Process();

            p.StartInfo.FileName = "ScriptDB.exe";

            // Shell execute must be off for output redirection to be allowed. Standard error stays
            // this program's own: nothing reads it here, and a full pipe would block ScriptDB.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = false;
            p.StartInfo.RedirectStandardOutput = true;

            if (  null != rdr  &&  ! rdr.IsClosed)
            {
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // Arguments go to ScriptDB in the fixed order root, server, database, then
                        // login and password when four were supplied. Each one is quoted so that
                        // spaces in a path or name keep it a single argument.
                        string ScriptDB_Args =
                            QuoteArgument(root) +
                            " " +
                            QuoteArgument(server) +
                            " " +
                            QuoteArgument(rdr["name"].ToString());

                        if (4 == args.Length)
                        {
                            ScriptDB_Args =
                                ScriptDB_Args +
                                " " +
                                QuoteArgument(args[2]) +
                                " " +
                                QuoteArgument(args[3]);
                        }

                        p.StartInfo.Arguments = ScriptDB_Args;

                        p.Start();

                        // EndOfStream becomes true only once the child closes its output, so this
                        // loop makes each database finish its echoed output before the next Start.
                        while (p.StandardOutput.EndOfStream == false)
                        {
                            string line = p.StandardOutput.ReadLine();
                            Console.WriteLine(line);
                        }
                    }
                }
            }

            conn2.Close();
        }

        /// <summary>
        /// Wraps a value in quotes so that it reaches the child process as a
        /// single argument, escaping embedded quotes and trailing backslashes.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null becomes an empty quoted argument, so it still takes up its position and later
            // arguments do not shift.
            if (value == null)
            {
                value = string.Empty;
            }

            // Backslashes before a quote are doubled and the quote is escaped, so a"b becomes a\"b
            // and a\"b becomes a\\\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote added
            // below: C:\dir\ becomes "C:\dir\\", which arrives as C:\dir\.
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");

            return "\"" + escaped + "\"";
        }

        private static void PrintInstructions()
        {
            Console.WriteLine("\n  Usage:");
            Console.Write("\n  ScriptAllDBs ");
            Console.Write("\"<Root Path>\" ");
            Console.Write("<ServerName> ");
            Console.WriteLine("[<Username> <Password>]\n");
            // The folder layout described here is produced by ScriptDB; this program only checks
            // that the root exists and creates no folders itself.
            Console.WriteLine("  Where <Root Path> is the starting point for writing files.\n");
            Console.WriteLine("  That is, at the Root Path a folder named after the server");
            Console.WriteLine("  will be created [if it does not already exist].\n");
            Console.WriteLine("  Below the ServerName folder is where the DatabaseName folders");
            Console.WriteLine("  will go. If a DatabaseName folder already exists, it will");
            Console.WriteLine("  be deleted and then recreated. This ensures a clean set of");
            Console.WriteLine("  files which will represent the current state of each database.\n");
            Console.WriteLine("  Below each DatabaseName folder will be a folder called");
            Console.WriteLine("  \"Schema Objects\", and all other folders and files for each");
            Console.WriteLine("  database will be created below these folders.\n");
            Console.WriteLine("  Optionally, for users who cannot connect using Windows");
            Console.WriteLine("  Authentication, the Username and Password may be entered as");
            Console.WriteLine("  the 3rd and 4th parameters.\n");
        }
    }
}
