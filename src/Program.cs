/*
 * Runs each command line from a calls file once per random seed, in parallel, and scans each run's
 * standard output with configured regular expressions. Matched numbers feed a count, sum, minimum
 * and maximum per statistic, kept in one dictionary per call and updated under a lock. After all
 * seeds of a call finish, averages are computed and one CSV row is appended to a file named after
 * the calls file plus ".csv". Calls are processed one after another; only the seeds of one call
 * run concurrently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace bulkExecutor
{
    class Program
    {
        /// <summary>
        /// args[0] - calls file
        /// args[1] - random seeds
        /// args[2] - statistics configuration file
        /// args[3] - paralelism level (0 is all cores)
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Exactly four arguments are required; otherwise usage is printed and no file is read
            // or written.
            if (args.Length != 4)
            {
                Console.WriteLine("Correct usage: *.exe <calls file> <random seeds file> <statistics configuration file> <paralelism level - set 0 for dynamic>");
                return;
            }

            // read calls to be executed
            var calls = File.ReadAllLines(args[0]);

            // read random seeds to be used
            var randomSeeds = File.ReadAllLines(args[1]);

            // read the paralelism level
            int paralelismLevel = Int32.Parse(args[3]);
            // A negative level throws, 0 becomes the logical processor count (for example 8 on an
            // 8-thread machine), and a level above that count only warns.
            if (paralelismLevel < 0)
                throw new Exception("Paralelism level cannot be smaller than 0.");
            if (paralelismLevel == 0)
                paralelismLevel = Environment.ProcessorCount;
            if (paralelismLevel > Environment.ProcessorCount)
                Console.Out.WriteLine("WARNING: paralelism level is greater than number of logical processors on your machine "+ Environment.ProcessorCount + ". This may give underperforming execution time metrics for your experiments.");
            Console.Out.WriteLine("Setting paralelism level to " + paralelismLevel);

            // hold statistics for each call
            // this dictionary has key == call for for Dictionary<string, double> which is dict per stat for this call
            // in teh second dict the key is <statinfo><statname> - statinfo can be: Avg, Min, Max, Num...
            var statsPerCall = new Dictionary<string, Dictionary<string, double>>();

            // parse statistics configuration file
            var statistics = File.ReadAllLines(args[2]);
            // These prefixes joined with a label form the inner dictionary keys, so label "Cost"
            // uses "NumCost", "MinCost", "MaxCost", "SumCost" and "AvgCost"; the Sum key is kept
            // for the average but never written to the CSV.
            var nump = "Num";
            var minp = "Min";
            var maxp = "Max";
            var sump = "Sum";
            var avgp = "Avg";
            var statConf = new Dictionary<string, Regex>();

            // and loop to generate csv header from configuration
            var csvHeader = new StringBuilder();
            csvHeader.Append("Call,Time");
            foreach (var statistic in statistics)
            {
                // Each configuration line has the form label=pattern; a line without '=' throws,
                // and a repeated label makes Dictionary.Add throw.
                var lineTokens = statistic.Split('=');
                var label = lineTokens[0];
                var regexValue = lineTokens[1];

                statConf.Add(label, new Regex(regexValue, RegexOptions.IgnoreCase));

                // Four columns per label in Num, Min, Max, Avg order, matching the order in which
                // each row's values are appended later.
                csvHeader.Append("," + nump + label + "," + minp + label + "," + maxp + label + "," + avgp + label);
            }
            csvHeader.Append(Environment.NewLine);

            // write the output file header
            File.AppendAllText(args[0] + ".csv", csvHeader.ToString());

            foreach (var call in calls)
            {
                // split the input call to exe file and parameters
                var tokens = call.Split();
                // Split() with no arguments splits on whitespace; the first token is the
                // executable and the rest are rejoined with single spaces.
                var callExe = tokens[0];

                var callArgsOriginal = string.Join(" ", tokens.Skip(1));

                // Calls without the placeholder, including blank lines, are skipped and get no CSV
                // row.
                if (!callArgsOriginal.Contains("{RandomSeed}"))
                {
                    Console.Out.WriteLine("Warning: skipping call " + call + " since it doesn't contain required {RandomSeed} placeholder!");
                    continue;
                }

                // A call line repeated in the calls file makes this Add throw.
                statsPerCall.Add(call, new Dictionary<string, double>());

                // Each seed becomes one process run; all runs of this call share
                // statsPerCall[call], which is why updates below are locked.
                Parallel.ForEach(randomSeeds, new ParallelOptions() { MaxDegreeOfParallelism = paralelismLevel }, randomSeed =>
                {
                    var callArgs = callArgsOriginal.Replace("{RandomSeed}", randomSeed);

                    // run the call
                    Console.Out.WriteLine("Calling " + callExe + " for params " + callArgs);

                    using var process = new Process()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = callExe,
                            Arguments = callArgs,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                        }
                    };
                    process.Start();

                    // Standard error is read alongside standard output, so a run that fills it
                    // cannot block, and is echoed only after standard output reaches its end.
                    var standardError = process.StandardError.ReadToEndAsync();
                    // Every output line is tested against every regex, so one line can contribute
                    // to several statistics.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        var line = process.StandardOutput.ReadLine();
                        foreach (var label in statConf.Keys)
                        {
                            var match = statConf[label].Match(line);
                            if (match.Success)
                            {
                                // The pattern must have a capturing group 1 holding the number; it
                                // is parsed with the current culture, and an empty or non-numeric
                                // capture throws.
                                var val = Double.Parse(match.Groups[1].Value);
                                var keyp = nump + label;
                                // The lock is on this call's inner dictionary, so concurrent runs
                                // of the same call cannot interleave the read-modify-write of
                                // these four keys.
                                lock (statsPerCall[call])
                                {
                                    if (!statsPerCall[call].ContainsKey(keyp))
                                        statsPerCall[call][keyp] = 1;
                                    else
                                        statsPerCall[call][keyp]++;

                                    keyp = sump + label;
                                    if (!statsPerCall[call].ContainsKey(keyp))
                                        statsPerCall[call][keyp] = val;
                                    else
                                        statsPerCall[call][keyp] += val;

                                    keyp = minp + label;
                                    if (!statsPerCall[call].ContainsKey(keyp))
                                        statsPerCall[call][keyp] = val;
                                    else if (val < statsPerCall[call][keyp])
                                        statsPerCall[call][keyp] = val;

                                    keyp = maxp + label;
                                    if (!statsPerCall[call].ContainsKey(keyp))
                                        statsPerCall[call][keyp] = val;
                                    else if (val > statsPerCall[call][keyp])
                                        statsPerCall[call][keyp] = val;
                                }
                            }
                        }
                    }

                    // Result blocks until standard error has been read to its end.
                    var errorLines = new StringReader(standardError.Result);
                    while (errorLines.Peek() != -1)
                    {
                        Console.WriteLine(errorLines.ReadLine());
                    }
                });

                // compute avg value for stats
                foreach (string label in statConf.Keys)
                {
                    // Parallel.ForEach has returned here, so every run of this call has finished.
                    // For values 2, 4 and 9 the stats are Num 3, Sum 15, Min 2, Max 9, giving Avg
                    // 5.
                    if (!statsPerCall[call].ContainsKey(nump + label))
                    {
                        Console.Out.WriteLine("WARNING: there is not stat " + label);
                    } 
                    else if (statsPerCall[call][nump + label] > 0)
                    {
                        statsPerCall[call][avgp + label] = statsPerCall[call][sump + label] / statsPerCall[call][nump + label];
                    }
                }

                // store results
                var csvLine = new StringBuilder();
                csvLine.Append(call);
                // The Time column holds the current date and time in the current culture's format,
                // not a run duration.
                csvLine.Append("," + DateTime.Now.ToString());
                Console.WriteLine(call);

                foreach (string label in statConf.Keys)
                {
                    double cnt = 0.0;
                    double minv = 0.0;
                    double maxv = 0.0;
                    double avgv = 0.0;
                    // A statistic that never matched in any run is written as four zeros.
                    if (!statsPerCall[call].ContainsKey(nump + label))
                    {
                        Console.Out.WriteLine("WARNING: there is not stat " + label + " so setting to 0.");
                    }
                    else
                    {
                        // Values are rounded to three decimals and written with the invariant
                        // culture, so the decimal separator is always a dot.
                        cnt = Math.Round(statsPerCall[call][nump + label], 3);
                        minv = Math.Round(statsPerCall[call][minp + label], 3);
                        maxv = Math.Round(statsPerCall[call][maxp + label], 3);
                        avgv = Math.Round(statsPerCall[call][avgp + label], 3);
                    }
                    // make things nice so that they appear in column order per call
                    csvLine.Append("," + cnt.ToString(CultureInfo.InvariantCulture));
                    csvLine.Append("," + minv.ToString(CultureInfo.InvariantCulture));
                    csvLine.Append("," + maxv.ToString(CultureInfo.InvariantCulture));
                    csvLine.Append("," + avgv.ToString(CultureInfo.InvariantCulture));

                    // print to console in a nice way
                    Console.WriteLine(avgp + label + "\t" + avgv);
                }
                csvLine.AppendLine();

                // Each row is appended as soon as its call completes, so rows of earlier calls
                // remain in the file if a later call throws.
                File.AppendAllText(args[0] + ".csv", csvLine.ToString());
            }
        }
    }
}
