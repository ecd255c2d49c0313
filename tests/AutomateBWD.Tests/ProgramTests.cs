/*
 * Runs the AutomateBWD program through its entry point and checks what it printed or the files it
 * wrote. RunMain captures console output for the duration of one run. Each test deletes its
 * temporary files and folders in a finally block.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AutomateBWD.Tests
{
    // One class, so the tests that redirect the console and the working folder run one at a time.
    public class ProgramTests
    {
        private static readonly string NL = Environment.NewLine;

        /// <summary>Starts the program as a user does, through its entry point, and returns what it printed.</summary>
        private static string RunMain(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                // Main's string[] is wrapped in an object[] because Invoke takes one array holding
                // all the method's parameters.
                Assembly.Load("AutomateBWD").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps later tests from writing into this StringWriter if
                // the entry point throws.
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        [Fact]
        public void CmdSendsTheWordsBetweenTheThirdAndLastArgumentAndSavesTheAnswer()
        {
            string outFile = Path.GetTempFileName();
            try
            {
                // Only "True" can appear because the first "halt" was never sent; had it been
                // sent, the file would hold "Target halted" and then "False".
                RunMain("cmd", outFile, "halt", "isrunning", "halt");
                Assert.Equal("True", File.ReadAllText(outFile).Trim());
            }
            finally
            {
                File.Delete(outFile);
            }
        }

        [Fact]
        public void CmdWithOutFileZeroSavesNothing()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string current = Directory.GetCurrentDirectory();
            try
            {
                // An empty working folder makes any file written through a relative path, such as
                // one named "0", show up in the check below.
                Directory.SetCurrentDirectory(folder);
                RunMain("cmd", "0", "-", "isrunning", "-");
                Assert.Empty(Directory.GetFileSystemEntries(folder));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ScriptRunsEachLineOfTheFileThroughInclude()
        {
            string script = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(script, new[] { "halt", "isrunning" });
                string printed = RunMain("script", script);
                // The "halt" answer is "Target halted", and the next answer is "False" because
                // halt cleared the running flag.
                Assert.Contains("halted" + NL + "False" + NL, printed);
            }
            finally
            {
                File.Delete(script);
            }
        }
    }
}
