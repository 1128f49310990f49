/*
 * Each test writes a calls file, a seeds file and a stats file into a temp folder, then runs the
 * bulkExecutor entry point on their paths plus a parallelism argument. Run captures what Main
 * prints by swapping Console.Out for a StringWriter. The tests then read the CSV that appears
 * beside the calls file and compare its figures column by column.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace bulkExecutor.Tests
{
    // Runs the built program through its own entry point on input files written to a temp folder.
    // Main writes to the console, so the tests of this one class run one after another.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test writes its same-named files
        /// into its own folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("bulkExecutor").FullName;

        private string Write(string name, params string[] lines)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is passed the whole string array as its single parameter; anything it
                // throws arrives wrapped in TargetInvocationException.
                Assembly.Load("bulkExecutor").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored even when Main throws, so later tests print to the real console again.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Each data line without its Call and Time columns.
        private static string[] Figures(string csvLine) => csvLine.Split(',').Skip(2).ToArray();

        [Fact]
        public void PoolsEveryMatchingLineOfEverySeedPerCall()
        {
            // With seeds 1, 2 and 4, n matches 1, 11, 2, 12, 4 and 14: six values, min 1, max 14,
            // sum 44, average 7.333. t matches 1, 2 and 4, so the average is 2.333.
            var first = "sh -c \"echo n {RandomSeed}; echo n 1{RandomSeed}; echo t {RandomSeed}\"";
            // Doubling the seed gives 11, 22 and 44 (sum 77, average 25.667), and t is 3 on every
            // run.
            var second = "sh -c \"echo n {RandomSeed}{RandomSeed}; echo t 3\"";
            // Writes more to standard error than its pipe holds before standard output ends.
            var third = "sh -c \"head -c 200000 /dev/zero >&2; echo t {RandomSeed}\"";
            var calls = Write("calls.txt", first, second, third);
            var seeds = Write("seeds.txt", "1", "2", "4");
            var stats = Write("stats.txt", "n=^n (\\d+)", "t=^t (\\d+)");
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so this separates the CSV's formatting from the
            // console's.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Runs on another task so that a run stuck on the third call's output fails after a
            // minute instead of blocking the suite.
            var run = Task.Run(() => Run(calls, seeds, stats, "0"));
            try
            {
                Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "The run hung.");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            var output = run.Result;

            // The CSV keeps a decimal point under a culture with a decimal comma; the console
            // keeps the culture's own.
            var csv = File.ReadAllLines(calls + ".csv");
            Assert.Equal(4, csv.Length);
            Assert.Equal("Call,Time,Numn,Minn,Maxn,Avgn,Numt,Mint,Maxt,Avgt", csv[0]);
            Assert.StartsWith(first + ",", csv[1]);
            Assert.Equal(new[] { "6", "1", "14", "7.333", "3", "1", "4", "2.333" }, Figures(csv[1]));
            Assert.StartsWith(second + ",", csv[2]);
            Assert.Equal(new[] { "3", "11", "44", "25.667", "3", "3", "3", "3" }, Figures(csv[2]));
            Assert.StartsWith(third + ",", csv[3]);
            // Nothing in the third call matches n, so all four of its n figures are 0.
            Assert.Equal(new[] { "0", "0", "0", "0", "3", "1", "4", "2.333" }, Figures(csv[3]));
            Assert.Contains("Avgn\t7,333", output);
            Assert.Contains("Avgt\t3", output);
        }

        [Fact]
        public void SkipsCallsWithoutPlaceholderAndZeroesUnmatchedLabels()
        {
            // Only the second line has the placeholder, so the CSV holds the header and one data
            // row.
            var calls = Write("calls.txt", "echo n 5", "echo n {RandomSeed}");
            // No output line matches t, so its figures are 0; n sees only seed 7.
            Run(calls, Write("seeds.txt", "7"), Write("stats.txt", "n=n (\\d+)", "t=t (\\d+)"), "1");

            var csv = File.ReadAllLines(calls + ".csv");
            Assert.Equal(2, csv.Length);
            Assert.StartsWith("echo n {RandomSeed},", csv[1]);
            Assert.Equal(new[] { "1", "7", "7", "7", "0", "0", "0", "0" }, Figures(csv[1]));
        }

        [Fact]
        public void RejectsWrongArgumentsWithoutWritingCsv()
        {
            var calls = Write("calls.txt", "echo n {RandomSeed}");
            var seeds = Write("seeds.txt", "1");
            var stats = Write("stats.txt", "n=n (\\d+)");

            // With only three arguments the usage text is printed.
            Assert.StartsWith("Correct usage:", Run(calls, seeds, stats));

            // A negative parallelism level throws from Main, and no CSV is left behind.
            var failure = Assert.Throws<TargetInvocationException>(() => Run(calls, seeds, stats, "-1"));
            Assert.Equal("Paralelism level cannot be smaller than 0.", failure.InnerException.Message);
            Assert.False(File.Exists(calls + ".csv"));
        }
    }
}
