/*
 * Runs the built program as a separate dotnet process in a temporary working directory, one per
 * test, and checks its exit code, printed lines and the resulting Scores.csv. The constructor
 * copies the sign-in file and score sheet in and snapshots the sheet's lines into original, and
 * Dispose deletes the whole directory. Each test writes the three input files with WriteInput,
 * calls Run, and then compares the sheet with original, either with one row replaced through
 * OriginalWith or with one row appended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DBDContest.Tests
{
    // Runs the built program with its own App.config as a user does, in a temporary working
    // directory holding copies of the stand-in sign-in file and score sheet from stubs/.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// AppContext.BaseDirectory is the test build output, such as
        /// tests/bin/Debug/&lt;framework&gt;/, so three levels up is the tests folder itself.
        /// </summary>
        static readonly String testsDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../"));
        static readonly String stubsDir = Path.Combine(testsDir, "../stubs");
        // The program as built in the same configuration as these tests.
        static readonly String program = Path.Combine(testsDir, "../src", Path.GetRelativePath(testsDir, AppContext.BaseDirectory), "DBDContest.dll");

        readonly String work = Directory.CreateTempSubdirectory().FullName;
        readonly String sheet;
        /// <summary>
        /// Not readonly because the theory cuts it down to the header line before running.
        /// </summary>
        String[] original;

        public ProgramTests()
        {
            File.Copy(Path.Combine(stubsDir, "credentials.json"), Path.Combine(work, "credentials.json"));
            // The folder name is the spreadsheet id and the file name is the sheet name, which is
            // how the local sheet service finds the sheet under the working directory.
            sheet = Path.Combine(Directory.CreateDirectory(Path.Combine(work, "contest")).FullName, "Scores.csv");
            File.Copy(Path.Combine(stubsDir, "contest", "Scores.csv"), sheet);
            // Taken before any run, so every expectation is built from the sheet as it was before
            // the program touched it.
            original = File.ReadAllLines(sheet);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        static void WriteInput(String folder, String killer, String score1, String score2)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "killer.txt"), killer);
            File.WriteAllText(Path.Combine(folder, "score1.txt"), score1);
            File.WriteAllText(Path.Combine(folder, "score2.txt"), score2);
        }

        (int, String[]) Run(params String[] args)
        {
            // The working directory is set to work so that the relative credentials file, the
            // contest folder and the default input folder all resolve inside it.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true };
            start.ArgumentList.Add(program);
            foreach (String arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            String output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Splitting into lines lets Contains match whole printed lines; a trailing newline
            // leaves an empty last element.
            return (process.ExitCode, output.Split(Environment.NewLine));
        }

        // The sheet as it was, with the 1-based row replaced by line.
        String[] OriginalWith(int row, String line)
        {
            String[] expected = (String[])original.Clone();
            // Row is 1-based, so row 5 replaces original[4].
            expected[row - 1] = line;
            return expected;
        }

        [Fact]
        public void RecordsTheResultFromTheFolderArgument()
        {
            String input = Path.Combine(work, "input");
            // The trailing newlines are written on purpose, and the expected row below holds
            // Hillbilly and 950 without them.
            WriteInput(input, "Killer: Hillbilly\n", "1200", "950\n");

            (int code, String[] lines) = Run(input);

            Assert.Equal(0, code);
            Assert.DoesNotContain("No parameter set -> using local path", lines);
            Assert.Contains("name passt", lines);
            Assert.Contains("score1 passt", lines);
            Assert.Contains("score2 passt", lines);
            Assert.Equal(OriginalWith(5, "Hillbilly,1200,950"), File.ReadAllLines(sheet));
        }

        [Fact]
        public void RecordsTheResultFromTheWorkingDirectoryWithoutArgument()
        {
            // Both score bounds are inside the valid range.
            WriteInput(work, "Killer: Trapper", "0", "10000");

            (int code, String[] lines) = Run();

            Assert.Equal(0, code);
            Assert.Contains("No parameter set -> using local path", lines);
            Assert.Contains("score1 passt", lines);
            Assert.Contains("score2 passt", lines);
            Assert.Equal(OriginalWith(2, "Trapper,0,10000"), File.ReadAllLines(sheet));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedChecksOnlyPrintAndAMissingNameGetsANewRow(bool emptyNameColumn)
        {
            if (emptyNameColumn)
            {
                original = original.Take(1).ToArray();
                File.WriteAllLines(sheet, original);
            }
            WriteInput(work, "Killer: Nobody", "10001", "5");

            (int code, String[] lines) = Run();

            Assert.Equal(0, code);
            Assert.Contains("name passt nicht", lines);
            Assert.Contains("score1 passt nicht", lines);
            Assert.Contains("score2 passt", lines);
            Assert.Equal(emptyNameColumn, lines.Contains("No data found."));
            // The unmatched name is appended as a new last row even though score1 failed its
            // check.
            Assert.Equal(original.Append("Nobody,10001,5"), File.ReadAllLines(sheet));
        }

        [Fact]
        public void NonNumericScoreEndsTheRunWithoutWriting()
        {
            WriteInput(work, "Killer: Nurse", "12a", "5");

            (int code, _) = Run();

            // A non-zero exit code with an unchanged sheet shows that the run stopped before
            // writing.
            Assert.NotEqual(0, code);
            Assert.Equal(original, File.ReadAllLines(sheet));
        }
    }
}
