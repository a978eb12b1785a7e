//------------------------------------------------------------------------------
//
// Runs the built ScriptAllDBs as a process and reads its standard output.
//
//------------------------------------------------------------------------------

using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ScriptAllDBs.Tests
{
    public class ScriptAllDBsTests
    {
        /// <summary>
        /// Runs the program with the given arguments and returns all it printed.
        /// </summary>
        private static string Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ScriptAllDBs.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.RedirectStandardOutput = true;

            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            string output = Run("root", "server", "login");

            Assert.StartsWith("\n  Usage:\n\n  ScriptAllDBs \"<Root Path>\" <ServerName> [<Username> <Password>]", output);
            Assert.DoesNotContain("ERROR", output);
        }
    }
}
