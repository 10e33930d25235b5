/*
 * Runs a console benchmark with four phases in a row, all timed by one shared Stopwatch: random
 * fills stored into a list, copying a 4 KB array, random fills on one thread, and random fills
 * spread over Parallel.For workers. Main prints the title and the CPU counts reported by WMI. For
 * each phase it then takes a start offset from StartOfBenchmark, lets the phase loop until
 * MINUTE/4 ms have passed since that offset, and prints the results through FinishedBenchmark. The
 * multi-core phase instead runs a fixed number of iterations. Its settings and a locked counter
 * are shared through an Action_Core_CPU_Benchmark_Object, and it prints its own results.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;

namespace LameBench
{
    class Program
    {
        /// <summary>
        /// Gives each thread its own Random, because a System.Random instance is not safe for
        /// concurrent use. _global is shared only to hand out seeds.
        /// </summary>
        public static class RandomGen2
        {
            private static Random _global = new Random();
            /// <summary>
            /// With ThreadStatic, _local starts as null on every thread, so the first call on each
            /// thread creates that thread's instance.
            /// </summary>
            [ThreadStatic]
            private static Random _local;

            public static int Next()
            {
                Random inst = _local;
                if (inst == null)
                {
                    int seed;
                    // The lock serializes seed draws, since several threads may create their first
                    // instance at the same moment. Each new instance is seeded with the next value
                    // of the shared generator.
                    lock (_global) seed = _global.Next();
                    // Storing the instance into _local lets every later call on this thread reuse
                    // it.
                    _local = inst = new Random(seed);
                }
                return inst.Next();
            }

            /// <summary>
            /// Fills the buffer provided with random bytes
            /// </summary>
            public static void NextBytes(byte[] buffer)
            {
                // Uses the same lazy per-thread setup as Next, so either method may be the first
                // call on a thread.
                Random inst = _local;
                if (inst == null)
                {
                    int seed;
                    lock (_global) seed = _global.Next();
                    _local = inst = new Random(seed);
                }
                inst.NextBytes(buffer);
            }
        }

        static void Main(string[] args)
        {
            #region Benchmark Init
            // Object and primitive data types init
            const string VERSION = "v1.0.4.0";
            DisplayTitle(VERSION);

            Console.WriteLine("Init Objects and Primitive Data Types...");
            Stopwatch sw1 = new Stopwatch();
            Random rng = new Random();
            // Only the combined benchmark uses this list, and that benchmark keeps at most 16384
            // entries in it.
            var copyTarget = new ArrayList(16384 * 16 * 16);
            ulong benchmarkCount = 0;
            DisplaySystemCPUconfig();
            #endregion

            #region Single Core CPU combined RAM Benchmarking 60 seconds
            // Single Core CPU combined RAM Benchmark
            const int MINUTE = 60000; // 60000 ms = 1 min
            // Every phase shares sw1, and the stopwatch keeps running between phases.
            // StartOfBenchmark returns the current elapsed time, so each phase measures from its
            // own offset.
            var startMilliseconds = StartOfBenchmark(sw1);
            // Loops for MINUTE/4 = 15000 ms after startMilliseconds and returns the count.
            benchmarkCount = Single_Core_CPU_and_RAM_Combined_Benchmark(MINUTE, sw1, rng, copyTarget, benchmarkCount, startMilliseconds);
            FinishedBenchmark(MINUTE, sw1, benchmarkCount, startMilliseconds);
            // Resetting the counter lets the next phase count from zero.
            benchmarkCount = 0;
            #endregion

            #region RAM Benchmarking 60 seconds
            // RAM Benchmark
            startMilliseconds = StartOfBenchmark(sw1);
            benchmarkCount = RAM_Benchmark(MINUTE, sw1, rng, benchmarkCount, startMilliseconds);
            FinishedBenchmark(MINUTE, sw1, benchmarkCount, startMilliseconds);
            benchmarkCount = 0;
            #endregion

            #region Single Core CPU Benchmarking 60 seconds
            // Single Core CPU Benchmark
            startMilliseconds = StartOfBenchmark(sw1);
            benchmarkCount = Single_Core_CPU_Benchmark(MINUTE, sw1, rng, benchmarkCount, startMilliseconds);
            FinishedBenchmark(MINUTE, sw1, benchmarkCount, startMilliseconds);
            benchmarkCount = 0;
            #endregion

            #region Multi Core CPU Benchmarking 60 seconds
            // Multi+ Core CPU Benchmark
            startMilliseconds = StartOfBenchmark(sw1);
            var actionCoreCPUbenchmarkObj = new Action_Core_CPU_Benchmark_Object();
            // assignVars copies the current count (0 here) into the object. Later increments stay
            // in the object and reach Main only through the return value of
            // Multi_Core_CPU_Benchmark.
            actionCoreCPUbenchmarkObj.assignVars(MINUTE, sw1, rng, ref benchmarkCount, startMilliseconds);
            // FinishedBenchmark is not called here, because Action_Core_CPU_BenchmarkMethod prints
            // its own results.
            benchmarkCount = Multi_Core_CPU_Benchmark(actionCoreCPUbenchmarkObj);
            #endregion

            // exit
            ExitPrompt();
        }

        /// <summary>
        /// Holds the timing settings and the iteration counter that every Parallel.For iteration in
        /// the multi-core phase reads and updates.
        /// </summary>
        class Action_Core_CPU_Benchmark_Object
        {
            long MINUTE;
            Stopwatch sw1;
            Random rng;
            ulong benchmarkCount;
            long startMilliseconds;
            /// <summary>
            /// Guards benchmarkCount, since ++ on a ulong is a read-modify-write that concurrent
            /// iterations could otherwise lose.
            /// </summary>
            readonly object countLock = new object();

            /// <summary>
            /// Must be called before the getters are used; otherwise they return zero or null. The
            /// ref count is read once, so later changes to the caller's variable are not seen.
            /// </summary>
            public void assignVars(long pMINUTE, Stopwatch pSw1,
                Random pRng, ref ulong pBenchmarkCount,
                long pStartMilliseconds)
            {
                this.MINUTE = pMINUTE;
                this.sw1 = pSw1;
                this.rng = pRng;
                this.benchmarkCount = pBenchmarkCount;
                this.startMilliseconds = pStartMilliseconds;
            }

            public void IncrementBenchmarkCount()
            {
                lock (countLock) this.benchmarkCount++;
            }

            public long GetMINUTE()
            {
                return MINUTE;
            }

            public Stopwatch GetStopwatch()
            {
                return sw1;
            }

            public Random GetRandom()
            {
                return rng;
            }

            public ulong GetBenchmarkCount()
            {
                return benchmarkCount;
            }

            public long GetStartMilliseconds()
            {
                return startMilliseconds;
            }
        }

        /// <summary>
        /// Reads processor counts through WMI, so it depends on Windows Management Instrumentation
        /// being available.
        /// </summary>
        private static void DisplaySystemCPUconfig()
        {
            #region Display CPU System Information
            Console.WriteLine();
            Console.WriteLine("*** System CPU Configuration ***");

            // Number of Physical Processors
            foreach (var item in new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
            {
                Console.WriteLine("Number Of Physical Processors: {0} ", item["NumberOfProcessors"]);
            }

            int cores = 0;
            // Number of Cores
            foreach (var item in new ManagementObjectSearcher("Select * from Win32_Processor").Get())
            {
                // Sums NumberOfCores over every Win32_Processor instance. For example, two sockets
                // with 8 cores each report 16.
                cores += int.Parse(item["NumberOfCores"].ToString());
            }
            Console.WriteLine("Number Of Cores: {0}", cores);

            // Number Of Logical Processors Check #1
            foreach(var item in new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
            {
                Console.WriteLine("Number Of Logical Processors Check #1: {0}", item["NumberOfLogicalProcessors"]);
            }

            // Number Of Logical Processors Check #2
            Console.WriteLine("Number Of Logical Processors Check #2: {0}", Environment.ProcessorCount);
            Console.WriteLine();
            #endregion
        }

        private static void DisplayTitle(string VERSION)
        {
            Console.WriteLine($"***** LameBench {VERSION} *****");
        }

        private static void ExitPrompt()
        {
            Console.WriteLine();
            Console.WriteLine("Press [Enter] to exit.");
            Console.ReadLine();
        }

        /// <summary>
        /// Stopwatch.Start has no effect on a stopwatch that is already running. After the first
        /// phase, this call therefore only reads the current offset.
        /// </summary>
        private static long StartOfBenchmark(Stopwatch sw1)
        {
            #region Start Benchmark Timer
            Console.WriteLine("Starting Stopwatch...");
            sw1.Start();
            return sw1.ElapsedMilliseconds;
            #endregion
        }

        private static long FinishedBenchmark(long MINUTE, Stopwatch sw1, ulong benchmarkCount, long startMilliseconds)
        {
            #region Show Results of Benchmark
            long milliseconds = sw1.ElapsedMilliseconds;
            Console.WriteLine($"Benchmark Complete. {benchmarkCount} iterations performed.");
            Console.WriteLine($"Time taken: {milliseconds - startMilliseconds} milliseconds.");
            // Scales iterations per elapsed millisecond up to one MINUTE. For example, 900000
            // iterations in 15000 ms gives 60 per ms × 60000 = 3600000.
            Console.WriteLine($"60 sec score: {(double)benchmarkCount / (milliseconds - startMilliseconds) * MINUTE}");
            return milliseconds;
            #endregion
        }

        private static ulong Single_Core_CPU_and_RAM_Combined_Benchmark(long MINUTE, 
            Stopwatch sw1, 
            Random rng, 
            ArrayList copyTarget, 
            ulong benchmarkCount,
            long startMilliseconds)
        {
            Console.WriteLine();
            Console.WriteLine("*** Performing Single Core CPU & RAM Combined Benchmark ***");
            // MINUTE/4 is integer division, so with 60000 the loop runs while elapsed ≤ start +
            // 15000.
            while (startMilliseconds + MINUTE / 4 >= sw1.ElapsedMilliseconds)
            {
                // A new array each iteration means every list entry is a separate 4096-byte
                // allocation.
                byte[] buffer = new byte[4096];

                rng.NextBytes(buffer);
                if (copyTarget.Count == 16384)
                    copyTarget.Clear(); // keep the last 16384 buffers (64 MB), not every one filled
                copyTarget.Add(buffer);

                benchmarkCount++;

                // Prints a progress dot every 6912 iterations.
                if (benchmarkCount % 6912 == 0)
                    Console.Write(".");
            }
            Console.WriteLine();
            return benchmarkCount;
        }

        private static ulong RAM_Benchmark(long MINUTE, 
            Stopwatch sw1, 
            Random rng,
            ulong benchmarkCount,
            long startMilliseconds)
        {
            Console.WriteLine();
            Console.WriteLine("*** Performing RAM Benchmark ***");
            // The source is filled once, so the loop measures only copying.
            byte[] buffer = new byte[4096];
            rng.NextBytes(buffer);

            byte[] bufferCopyTarget = new byte[4096];
            while (startMilliseconds + MINUTE / 4 >= sw1.ElapsedMilliseconds)
            {
                Array.Copy(buffer, bufferCopyTarget, bufferCopyTarget.Length);
                benchmarkCount++;

                // Prints a progress dot every 1848114 copies.
                if (benchmarkCount % 1848114 == 0)
                    Console.Write(".");
            }
            Console.WriteLine();
            long milliseconds = sw1.ElapsedMilliseconds;
            // Bytes per millisecond, divided by 1024 twice. For example, 2000000 copies in 1000 ms
            // gives 2000 × 4096 = 8192000 bytes/ms, which prints as 7.8125.
            var gigaBytePerSec = (double)benchmarkCount / (milliseconds - startMilliseconds) * bufferCopyTarget.Length / 1024 / 1024;
            Console.WriteLine($"Your RAM performs at approximately: {gigaBytePerSec} GB/sec.");
            return benchmarkCount;
        }

        private static ulong Single_Core_CPU_Benchmark(long MINUTE, 
            Stopwatch sw1, 
            Random rng,
            ulong benchmarkCount,
            long startMilliseconds)
        {
            Console.WriteLine();
            Console.WriteLine("*** Performing Single Core CPU Benchmark ***");
            // The same buffer is refilled on every pass, so the loop measures random generation
            // without allocation.
            byte[] buffer = new byte[4096];

            while (startMilliseconds + MINUTE / 4 >= sw1.ElapsedMilliseconds)
            {
                rng.NextBytes(buffer);
                benchmarkCount++;

                if (benchmarkCount % 6912 == 0)
                    Console.Write(".");
            }
            Console.WriteLine();
            return benchmarkCount;
        }

        private static ulong Multi_Core_CPU_Benchmark(Action_Core_CPU_Benchmark_Object actionCoreCPUbenchmarkObj)
        {
            Console.WriteLine();
            Console.WriteLine("*** Performing Optimized Multi-Core Benchmark ***");
            // Parallel.Invoke blocks until its single action returns; the parallel work comes from
            // the Parallel.For inside that action.
            Parallel.Invoke(
                () => {
                    Action_Core_CPU_BenchmarkMethod(actionCoreCPUbenchmarkObj);
                });
            // Read after every iteration has finished, so the value is the final total.
            return actionCoreCPUbenchmarkObj.GetBenchmarkCount();
        }

        /// <summary>
        /// Unlike the other phases, this runs a fixed iteration count instead of a time limit, so
        /// the elapsed time varies with the machine and the score rescales it.
        /// </summary>
        static void Action_Core_CPU_BenchmarkMethod(Action_Core_CPU_Benchmark_Object actionCoreCPUbenchmarkObj)
        {
            var MINUTE = actionCoreCPUbenchmarkObj.GetMINUTE();
            var sw1 = actionCoreCPUbenchmarkObj.GetStopwatch();
            var startMilliseconds = actionCoreCPUbenchmarkObj.GetStartMilliseconds();
            byte[] buffer = new byte[4096];
            // Runs exactly 1359809 iterations, spread across thread-pool workers.
            Parallel.For(0, 1359809,
                index =>
                {
                    // RandomGen2 gives each worker thread its own Random, instead of the single
                    // rng used by the other phases.
                    RandomGen2.NextBytes(buffer);
                    actionCoreCPUbenchmarkObj.IncrementBenchmarkCount();
                    // Prints p when the re-read count is a multiple of 6912.
                    if (actionCoreCPUbenchmarkObj.GetBenchmarkCount() % 6912 == 0)
                        Console.Write("p");
                });
            Console.WriteLine();
            // Parallel.For returns only after all iterations complete, so this elapsed time covers
            // the whole run.
            long milliseconds = sw1.ElapsedMilliseconds;
            Console.WriteLine($"Benchmark Complete. {actionCoreCPUbenchmarkObj.GetBenchmarkCount()} iterations performed.");
            Console.WriteLine($"Time taken: {milliseconds - startMilliseconds} milliseconds.");
            // Uses the same per-MINUTE scaling as FinishedBenchmark.
            Console.WriteLine($"60 sec score: {(double)actionCoreCPUbenchmarkObj.GetBenchmarkCount() / (milliseconds - startMilliseconds) * MINUTE}");
            Console.WriteLine();
        }
    }
}
