/*
 * Checks the built console program from outside by starting it in a pseudo-terminal, typing keys
 * into it, writing decode text into a FIFO and reading back its output and exit code.
 * RunningProgram owns one such run: the constructor makes the FIFO when asked, starts the process
 * and a thread that gathers output, and Dispose ends the process and removes the folder. Each test
 * builds one run in a using and waits on expected output text before it acts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace examples.Tests
{
    /// <summary>
    /// Runs the built program in a terminal made by script(1), with ZBCR_PORT naming a FIFO in a
    /// temporary folder, keys written to its standard input and its output gathered as it comes.
    /// </summary>
    sealed class RunningProgram : IDisposable
    {
        /// <summary>
        /// Caps both the polling in WaitFor and the wait in ExitCode, so a stuck program fails the
        /// test instead of hanging it.
        /// </summary>
        static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Created as a field initializer, so it exists before the constructor body makes the FIFO
        /// in it.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("zbcr").FullName;

        public string Port => Path.Combine(folder, "scanner");

        public RunningProgram(bool withPort)
        {
            // Single throws unless exactly one ProgramDir metadata entry is present on the test
            // assembly.
            string programDir = typeof(RunningProgram).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "ProgramDir").Value;
            // Under script, -q keeps its own banner out of Output, -e makes its exit code the
            // program's, and /dev/null discards the typescript.
            var start = new ProcessStartInfo("script", new[] { "-qfec", "dotnet " + Path.Combine(programDir, "examples.dll"), "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Clearing any inherited value keeps the no-port run from picking one up from the test
            // environment.
            start.Environment.Remove("ZBCR_PORT");
            if (withPort)
            {
                // Waited on so the FIFO exists before the program starts and looks for it.
                Process.Start("mkfifo", new[] { Port }).WaitForExit();
                start.Environment["ZBCR_PORT"] = Port;
            }
            process = Process.Start(start);
            // Draining stdout continuously keeps the pipe from filling and stalling the program;
            // background so it never holds the test host open.
            new Thread(() =>
            {
                var buffer = new char[256];
                int n;
                while ((n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output)
                        output.Append(buffer, 0, n);
            }) { IsBackground = true }.Start();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void WaitFor(string text)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                // On timeout the failure message carries everything read so far.
                Assert.True(clock.Elapsed < Bound, "no \"" + text + "\" in:\n" + Output);
                Thread.Sleep(50);
            }
        }

        public void Press(char key)
        {
            process.StandardInput.Write(key);
            // Flushed so each key reaches the terminal at once, not when a buffer fills.
            process.StandardInput.Flush();
        }

        public void Scan(string decodes)
        {
            using (var port = new FileStream(Port, FileMode.Append, FileAccess.Write))
                port.Write(Encoding.ASCII.GetBytes(decodes));
        }

        public bool Ended(TimeSpan within) => process.WaitForExit(within);

        public int ExitCode
        {
            get
            {
                // The assert turns a hang into a failure with output; the plain WaitForExit then
                // waits for redirected output to finish.
                Assert.True(process.WaitForExit(Bound), "still running:\n" + Output);
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
            Directory.Delete(folder, true);
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void OpenFailsAndEndsAtOnceWithoutPort()
        {
            using var program = new RunningProgram(withPort: false);
            Assert.Equal(0, program.ExitCode);
            Assert.Contains("Open scanner fail", program.Output);
            Assert.DoesNotContain("Open scanner successfully", program.Output);
        }

        [Fact]
        public void PrintsEachDecodedBarcode()
        {
            using var program = new RunningProgram(withPort: true);
            program.WaitFor("Open scanner successfully");
            program.WaitFor("Enter esc exit: ");
            // Two decodes split by a carriage return; their lengths 13 and 7 are checked below.
            program.Scan("4006381333931\rABC-123\r\n");
            program.WaitFor("ABC-123");
            string output = program.Output;
            Assert.Contains("Decode data length(13):\r\n4006381333931", output);
            Assert.Contains("Decode data length(7):\r\nABC-123", output);
        }

        [Fact]
        public void WaitsOnKeysUntilEscThenOneMoreKey()
        {
            using var program = new RunningProgram(withPort: true);
            program.WaitFor("Enter esc exit: ");
            program.Press('a');
            // A two-second window in which a non-Esc key must not end it.
            Assert.False(program.Ended(TimeSpan.FromSeconds(2)), "a key other than Esc ended it");
            program.Press('\x1b');
            Assert.False(program.Ended(TimeSpan.FromSeconds(1)), "it ended before the key after Esc");
            program.Press('x');
            Assert.Equal(0, program.ExitCode);
        }
    }
}
