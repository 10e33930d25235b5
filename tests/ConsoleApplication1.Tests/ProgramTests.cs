/*
 * Tests load LameBench.Program from the ConsoleApplication1 assembly, invoke its private static
 * methods by reflection and check what they print by capturing Console.Out. RunBenchmark chains
 * the calls in Main's order. StartOfBenchmark gives a start time, the benchmark method receives
 * MINUTE, the stopwatch, a Random, any extra arguments, a zero count and that start time, and
 * FinishedBenchmark reports the result. The multi-core test instead fills a nested benchmark
 * object through assignVars and passes that object in.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace LameBench.Tests
{
    // Program's members are private: they are reached by reflection and joined as Main joins them,
    // with a short MINUTE. One class, so no two tests share the console at once.
    public class ProgramTests
    {
        /// <summary>
        /// Milliseconds passed wherever Main passes its minute length, so a quarter-minute
        /// benchmark takes about 100 ms.
        /// </summary>
        private const long MINUTE = 400;
        private static readonly Type Program = Assembly.Load("ConsoleApplication1").GetType("LameBench.Program");

        private static object Call(string name, params object[] args)
        {
            // A misspelled name makes GetMethod return null, and exceptions thrown inside the
            // method arrive wrapped in TargetInvocationException.
            return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static string Capture(Action action)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a failing call does not leave later tests writing into a
                // dead StringWriter.
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        // StartOfBenchmark, the benchmark, FinishedBenchmark, as Main runs them; returns the count
        private static ulong RunBenchmark(string name, Stopwatch sw1, params object[] before)
        {
            var startMilliseconds = (long)Call("StartOfBenchmark", sw1);
            // Arguments are positional: MINUTE, stopwatch, Random, the extras, a starting count of
            // zero, then the start time; a different order or type makes Invoke throw
            // ArgumentException.
            var args = new object[] { MINUTE, sw1, new Random() }.Concat(before)
                .Concat(new object[] { 0UL, startMilliseconds }).ToArray();
            var benchmarkCount = (ulong)Call(name, args);
            Call("FinishedBenchmark", MINUTE, sw1, benchmarkCount, startMilliseconds);
            return benchmarkCount;
        }

        [Fact]
        public void CpuConfigurationPrintsFourPositiveCounts()
        {
            var output = Capture(() => Call("DisplaySystemCPUconfig"));

            foreach (var label in new[] { "Number Of Physical Processors", "Number Of Cores",
                "Number Of Logical Processors Check #1", "Number Of Logical Processors Check #2" })
            {
                // Each label must be followed by a colon, a space and a whole number.
                var match = Regex.Match(output, Regex.Escape(label) + @": (\d+)");
                Assert.True(match.Success, label);
                Assert.True(int.Parse(match.Groups[1].Value) > 0, label);
            }
        }

        [Fact]
        public void CombinedBenchmarkKeepsTheLast16384Buffers()
        {
            // as after 16384 iterations: the next one starts the buffers over
            var copyTarget = new ArrayList(Enumerable.Range(0, 16384).Select(i => new byte[4096]).ToArray());
            ulong benchmarkCount = 0;
            var output = Capture(() => benchmarkCount = RunBenchmark("Single_Core_CPU_and_RAM_Combined_Benchmark", new Stopwatch(), copyTarget));

            Assert.True(benchmarkCount > 0);
            // The expected size follows the count through the 16384 cycle: 100 iterations expect
            // 100 buffers, and 16385 expect (16384 % 16384) + 1 = 1.
            Assert.Equal((int)((benchmarkCount - 1) % 16384) + 1, copyTarget.Count);
            Assert.All(copyTarget.Cast<byte[]>(), buffer => Assert.Equal(4096, buffer.Length));
            Assert.Contains($"Benchmark Complete. {benchmarkCount} iterations performed.", output);
        }

        [Fact]
        public void RamBenchmarkReportsGigaBytesPerSecond()
        {
            ulong benchmarkCount = 0;
            var output = Capture(() => benchmarkCount = RunBenchmark("RAM_Benchmark", new Stopwatch()));

            Assert.True(benchmarkCount > 0);
            // \S+ takes the whole number token before " GB/sec."; double.Parse then parses it with
            // the current culture.
            var match = Regex.Match(output, @"Your RAM performs at approximately: (\S+) GB/sec\.");
            Assert.True(match.Success, output);
            Assert.True(double.Parse(match.Groups[1].Value) > 0);
        }

        [Fact]
        public void SingleCoreBenchmarkRunsAQuarterMinute()
        {
            var sw1 = new Stopwatch();
            ulong benchmarkCount = 0;
            Capture(() => benchmarkCount = RunBenchmark("Single_Core_CPU_Benchmark", sw1));

            Assert.True(benchmarkCount > 0);
            // With MINUTE at 400, this expects at least 400 / 4 = 100 ms on the stopwatch.
            Assert.True(sw1.ElapsedMilliseconds >= MINUTE / 4);
        }

        [Fact]
        public void MultiCoreBenchmarkCountsEveryIteration()
        {
            var sw1 = new Stopwatch();
            ulong benchmarkCount = 0;
            var output = Capture(() =>
            {
                var startMilliseconds = (long)Call("StartOfBenchmark", sw1);
                // NonPublic is needed because the nested type is private. The count passed to
                // assignVars is still zero at this point.
                var objectType = Program.GetNestedType("Action_Core_CPU_Benchmark_Object", BindingFlags.NonPublic);
                var actionCoreCPUbenchmarkObj = Activator.CreateInstance(objectType);
                objectType.GetMethod("assignVars").Invoke(actionCoreCPUbenchmarkObj,
                    new object[] { MINUTE, sw1, new Random(), benchmarkCount, startMilliseconds });
                benchmarkCount = (ulong)Call("Multi_Core_CPU_Benchmark", actionCoreCPUbenchmarkObj);
            });

            Assert.Equal(1359809UL, benchmarkCount);
            Assert.Contains("Benchmark Complete. 1359809 iterations performed.", output);
        }

        [Fact]
        public void FinishedBenchmarkScoresPerMinute()
        {
            // With a fresh stopwatch at 0 ms and a start of -1000, the elapsed time is 0 - (-1000)
            // = 1000 ms. The 500 iterations scaled to 60000 ms give 500 × 60000 / 1000 = 30000.
            var output = Capture(() => Call("FinishedBenchmark", 60000L, new Stopwatch(), 500UL, -1000L));

            Assert.Contains("Time taken: 1000 milliseconds.", output);
            Assert.Contains("60 sec score: 30000", output);
        }
    }
}
