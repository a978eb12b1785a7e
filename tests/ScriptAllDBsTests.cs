//------------------------------------------------------------------------------
//
// Runs the built ScriptAllDBs as a process against the stand-ins of stubs/ and
// reads its standard output.
//
//------------------------------------------------------------------------------

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ScriptAllDBs.Tests
{
    public class ScriptAllDBsTests
    {
        /// <summary>
        /// The port of the Windows authentication test: the README's test command sources
        /// stubs/kerberos.sh with it, for the service MSSQLSvc/localhost:14331. The other tests
        /// each have a port of their own.
        /// </summary>
        private const int WindowsPort = 14331;

        private static readonly string Stubs =
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// Starts a program with ScriptDB.exe's stand-in on its PATH and its output redirected.
        /// </summary>
        private static Process Start(string fileName, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, args);
            info.RedirectStandardOutput = true;
            info.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the program with the given arguments and returns all it printed.
        /// </summary>
        private static string Run(params string[] args)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "ScriptAllDBs.dll");
            return Start("dotnet", args.Prepend(dll).ToArray()).StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// Runs the program while the SQL Server stand-in listens on the port, with the login
        /// sa/secret and three user databases.
        /// </summary>
        private static string RunWithServer(int port, params string[] args)
        {
            Process server = Start("python3", Path.Combine(Stubs, "sqlserver.py"), port.ToString(),
                "sa", "secret", "Sales", "O\"Brien", "Human Resources");
            try
            {
                // The stand-in prints one line once it listens.
                server.StandardOutput.ReadLine();
                return Run(args);
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        /// <summary>
        /// Checks that ScriptDB ran once for each user database, in name order, and made its
        /// folder with the name intact.
        /// </summary>
        private static void AssertScriptedEachUserDatabase(string output, string root, string server)
        {
            string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            string[] expected = { "Human Resources", "O\"Brien", "Sales" };

            Assert.Equal(expected.Length, lines.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.StartsWith("Database " + expected[i] + ":", lines[i]);
                Assert.True(Directory.Exists(Path.Combine(root, server, expected[i], "Schema Objects")));
            }
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            string output = Run("root", "server", "login");

            Assert.StartsWith("\n  Usage:\n\n  ScriptAllDBs \"<Root Path>\" <ServerName> [<Username> <Password>]", output);
            Assert.DoesNotContain("ERROR", output);
        }

        [Fact]
        public void WrongPasswordPrintsConnectionError()
        {
            int port = 14333;
            string root = Directory.CreateTempSubdirectory().FullName;

            string output = RunWithServer(port, root, "127.0.0.1," + port, "sa", "wrong");

            Assert.Equal("\nERROR: Connection to Server 127.0.0.1," + port + " failed\n\n", output);
        }

        [Fact]
        public void MissingRootPrintsPathError()
        {
            int port = 14334;
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            string output = RunWithServer(port, root, "127.0.0.1," + port, "sa", "secret");

            Assert.Equal("\nERROR: the Path \"" + root + "\" does not exist\n\n", output);
        }

        [Fact]
        public void SqlLoginRunsScriptDBForEachUserDatabase()
        {
            int port = 14335;
            string root = Directory.CreateTempSubdirectory().FullName;

            string output = RunWithServer(port, root, "127.0.0.1," + port, "sa", "secret");

            AssertScriptedEachUserDatabase(output, root, "127.0.0.1," + port);
        }

        /// <summary>
        /// A ScriptDB.exe that writes more than a pipe holds to its error stream, as on a failing
        /// database, is still run for each database; the working directory's is found first.
        /// </summary>
        [Fact(Timeout = 60000)]
        public async Task ScriptDBErrorOutputDoesNotBlockTheRun()
        {
            int port = 14336;
            string root = Directory.CreateTempSubdirectory().FullName;
            string noisy = Path.Combine(root, "ScriptDB.exe");
            File.WriteAllText(noisy, "#!/bin/sh\nhead -c 70000 /dev/zero >&2\nexec \"" +
                Path.Combine(Stubs, "ScriptDB.exe") + "\" \"$@\"\n");
            File.SetUnixFileMode(noisy, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            string home = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(root);
            try
            {
                string output = await Task.Run(() => RunWithServer(port, root, "127.0.0.1," + port, "sa", "secret"));
                AssertScriptedEachUserDatabase(output, root, "127.0.0.1," + port);
            }
            finally
            {
                Directory.SetCurrentDirectory(home);
            }
        }

        [Fact]
        public void WindowsAuthenticationRunsScriptDBForEachUserDatabase()
        {
            string root = Directory.CreateTempSubdirectory().FullName;

            string output = RunWithServer(WindowsPort, root, "127.0.0.1," + WindowsPort);

            AssertScriptedEachUserDatabase(output, root, "127.0.0.1," + WindowsPort);
        }
    }
}
