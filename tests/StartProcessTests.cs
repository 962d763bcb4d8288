/*
 * Runs the built StartProcess.exe under mono in a temporary folder and checks what it prints and
 * its exit status. Each test builds the arguments (an optional concurrency cap, command lines, and
 * an optional ruleset file written with WriteFile), calls Run, and asserts on the report lines and
 * on the low byte of the batch code. xUnit makes a new instance for each test, so each test gets
 * its own folder, and Dispose deletes it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace QuavoVel.Tests
{
    /// <summary>
    /// Starts the built StartProcess.exe under mono. Linux shows the low 8 bits of the batch code
    /// as the exit status.
    /// </summary>
    public class StartProcessTests : IDisposable
    {
        /// <summary>
        /// This folder is the child's working directory, so relative files such as first.ended are
        /// created here.
        /// </summary>
        private readonly string workFolder = Directory.CreateTempSubdirectory("StartProcessTests").FullName;

        [Fact]
        public void BatchRunsAtMostTheCapAndReportsEachCommand()
        {
            // With a cap of 1, the second command starts only after the first ends. Its test -e
            // then finds first.ended, so "second after first" is echoed only when the commands run
            // one after the other.
            var (status, output) = Run("1", "sh -c \"echo first; sleep 1; touch first.ended\"",
                "sh -c \"test -e first.ended && echo second after first\"");

            // Captures the PID printed in brackets before each echoed line.
            Match first = Regex.Match(output, @"^\[(\d+)\] first$", RegexOptions.Multiline);
            Match second = Regex.Match(output, @"^\[(\d+)\] second after first$", RegexOptions.Multiline);
            Assert.True(first.Success && second.Success, output);
            foreach (Match echoed in new[] { first, second })
            {
                // Each captured PID must head a report block that names sh as the command.
                Assert.Contains("        PID: " + echoed.Groups[1].Value + "\n    Command: sh\n", output);
            }
            Assert.Contains("  Arguments: -c \"test -e first.ended && echo second after first\"\n", output);
            Assert.Equal(2, Regex.Matches(output, "^Return Code: 0$", RegexOptions.Multiline).Count);
            Assert.EndsWith("All commands completed successfully\n", output);
            // 9000 & 255 is 40.
            Assert.Equal(9000 & 255, status);
        }

        [Theory]
        [InlineData(2, 3, 9002, "All commands partially succeeded")]
        [InlineData(5, 0, 9003, "Some commands failed")]
        [InlineData(5, 2, 9004, "Some commands partially succeeded")]
        [InlineData(0, 7, 9001, "All commands failed")]
        public void RulesetJudgesTheBatch(int firstExitCode, int secondExitCode, int batchCode, string message)
        {
            // Exit code 5 counts as success, 0 as failure, and 2 or 3 as partial success. For
            // example, exits 2 and 3 are both partial, so the batch code is 9002.
            string ruleset = WriteFile("rules.xml",
                "<StartProcess><Success><Code>5</Code></Success><Failure><Code>0</Code></Failure>" +
                "<PartialSuccess><Code>2</Code><Code>3</Code></PartialSuccess></StartProcess>");

            var (status, output) = Run("sh -c \"exit " + firstExitCode + "\"", "sh -c \"exit " + secondExitCode + "\"", ruleset);

            Assert.EndsWith(message + "\n", output);
            Assert.Equal(batchCode & 255, status);
        }

        [Theory]
        [InlineData("")]
        [InlineData("2")]
        public void NoCommandLinePrintsTheUsage(string arguments)
        {
            // An empty string gives no arguments at all, and "2" gives a cap with no command line.
            var (status, output) = Run(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal("Usage: [num concurrent processes] [command line] ... [ruleset xml file]\n", output);
            // -9002 & 255 is 214 in two's complement.
            Assert.Equal(-9002 & 255, status);
        }

        [Fact]
        public void CommandThatCannotStartFailsTheBatch()
        {
            var (status, output) = Run("no-such-command-anywhere");

            Assert.EndsWith("A command failed to start\n", output);
            // -9001 & 255 is 215.
            Assert.Equal(-9001 & 255, status);
        }

        [Fact]
        public void UnreadableRulesetLeavesTheDefaultRule()
        {
            // The root element is not StartProcess, so the error is printed and exit 0 still
            // counts as success.
            string ruleset = WriteFile("other.xml", "<Rules><Failure><Code>0</Code></Failure></Rules>");

            var (status, output) = Run("sh -c \"exit 0\"", ruleset);

            Assert.StartsWith("Error reading ruleset file", output);
            Assert.EndsWith("All commands completed successfully\n", output);
            Assert.Equal(9000 & 255, status);
        }

        public void Dispose()
        {
            Directory.Delete(workFolder, true);
        }

        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(workFolder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private (int Status, string Output) Run(params string[] args)
        {
            // Single throws if the StartProcessExe metadata entry is absent or repeated.
            string exe = typeof(StartProcessTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(attribute => attribute.Key == "StartProcessExe").Value!;
            var startInfo = new ProcessStartInfo("mono") { RedirectStandardOutput = true, WorkingDirectory = workFolder };
            startInfo.ArgumentList.Add(Path.GetFullPath(exe));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using Process process = Process.Start(startInfo)!;
            // Reading starts before the wait, so a full pipe cannot block the child while it waits
            // to exit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                // Kills the whole tree, including any sh children, and then reports whatever
                // output had arrived.
                process.Kill(true);
                Assert.Fail("StartProcess did not end: " + output.Result);
            }
            // Windows line endings are normalized so that the assertions can match on \n alone.
            return (process.ExitCode, output.Result.Replace("\r\n", "\n"));
        }
    }
}
