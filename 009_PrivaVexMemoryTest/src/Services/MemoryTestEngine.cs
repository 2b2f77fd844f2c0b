using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PrivaVex.MemoryTest.Models;

namespace PrivaVex.MemoryTest.Services;

/// <summary>
/// The memory test. The engine allocates physical memory, then runs a sequenced
/// series of write/read passes over it, verifying every word, and reports progress
/// and a structured result.
/// </summary>
/// <remarks>
/// <para>
/// Each pass applies every requested pattern in sequence; every work slice is filled
/// and then verified straight away. The buffer is split into even slices, one per
/// worker thread; every thread fills and verifies its own slice for every pattern,
/// so slices never overlap. Everything below the pattern level lives in
/// <see cref="TestPatterns"/>.
/// </para>
/// <para>
/// Threads are plain <see cref="Thread"/> objects, deliberately independent of the
/// .NET ThreadPool, so a busy or throttled pool cannot starve a running test.
/// Physical memory is re-sampled between work slices; when it gets critically low the
/// run is stopped cleanly (aborted, not failed) instead of exhausting the machine.
/// ECC detection runs only after all worker threads have finished.
/// </para>
/// </remarks>
public sealed class MemoryTestEngine
{
    /// <summary>Maximum number of individual faults retained in the result; the count keeps rising beyond this.</summary>
    public const int MaxRetainedErrors = 1000;

    /// <summary>Work-slice size between fault checks, progress reports and cancellation checks (4 MB).</summary>
    public const long ProgressChunkBytes = 4L * 1024 * 1024;

    /// <summary>Minimum interval between progress callbacks.</summary>
    public const int ProgressIntervalMilliseconds = 200;

    private const int LowMemoryCheckMilliseconds = 250;

    private readonly IMemoryAllocator _allocator;
    private readonly IEccDetector _eccDetector;
    private readonly ISystemMemoryInfo _memoryInfo;

    /// <summary>
    /// Initializes a new instance of the <see cref="MemoryTestEngine"/> class.
    /// </summary>
    /// <param name="allocator">The allocator; null builds a <see cref="MemoryAllocator"/> with default settings.</param>
    /// <param name="eccDetector">The ECC detector; null builds an <see cref="EccDetector"/>.</param>
    /// <param name="memoryInfo">The physical-memory probe; null builds a <see cref="SystemMemoryInfo"/>.</param>
    public MemoryTestEngine(IMemoryAllocator? allocator = null, IEccDetector? eccDetector = null, ISystemMemoryInfo? memoryInfo = null)
    {
        // The default allocator gets the same probe, so both read free memory from one source.
        _memoryInfo = memoryInfo ?? new SystemMemoryInfo();
        _allocator = allocator ?? new MemoryAllocator(null, _memoryInfo);
        _eccDetector = eccDetector ?? new EccDetector();
    }

    /// <summary>
    /// Runs the configured number of passes over the configured amount of memory.
    /// </summary>
    /// <param name="options">The test configuration (clamped into its safe range).</param>
    /// <param name="progress">Receives throttled (~200 ms) progress updates; may be null.</param>
    /// <param name="ct">Stops the test at the next work-slice boundary.</param>
    /// <returns>The structured result; never null, never throws for test-level failures.</returns>
    public MemoryTestResult Run(MemoryTestOptions options, IProgress<MemoryTestProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        options = options.Normalize();

        DateTimeOffset startedAt = DateTimeOffset.Now;
        Stopwatch clock = Stopwatch.StartNew();
        // A non-positive size asks the allocator for its default.
        long requested = options.BufferSizeBytes > 0 ? options.BufferSizeBytes : _allocator.DefaultBufferSizeBytes;

        MemoryAllocationResult allocation;
        try
        {
            allocation = _allocator.Allocate(requested, ct);
        }
        catch (OperationCanceledException)
        {
            // Allocate has already freed any partial chunks before the cancellation reaches this
            // point.
            return Stopped(startedAt, clock, requested, options, "The test was cancelled before any memory was allocated.", cancelled: true);
        }
        catch (Exception ex) when (ex is OutOfMemoryException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Stopped(startedAt, clock, requested, options, $"Memory could not be allocated: {ex.Message}", cancelled: false);
        }

        // The buffers are freed only after Execute returns, by which time every worker thread has
        // been joined.
        using (allocation)
        {
            // Fewer than 8 bytes cannot hold a single test word.
            if (allocation.Buffers.Count == 0 || allocation.TotalBytes < TestPatterns.WordSize)
            {
                return Stopped(startedAt, clock, requested, options, allocation.AbortReason ?? "No memory could be reserved for the test.", cancelled: false);
            }

            return Execute(options, allocation, requested, startedAt, clock, progress, ct);
        }
    }

    /// <summary>Runs <see cref="Run"/> on a thread-pool thread; completes when the test stops.</summary>
    public Task<MemoryTestResult> RunAsync(MemoryTestOptions options, IProgress<MemoryTestProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // If ct is already cancelled, the task ends cancelled and Run never executes, so no result
        // is produced.
        return Task.Run(() => Run(options, progress, ct), ct);
    }

    private MemoryTestResult Execute(
        MemoryTestOptions options,
        MemoryAllocationResult allocation,
        long requestedBytes,
        DateTimeOffset startedAt,
        Stopwatch clock,
        IProgress<MemoryTestProgress>? progress,
        CancellationToken ct)
    {
        IReadOnlyList<MemoryTestPattern> patterns = options.Patterns;
        int passCount = options.Passes;

        // The buffers are 8-byte multiples; whatever does not divide evenly among the
        // workers is covered by the last slice (in whole words).
        long usableBytes = allocation.TotalBytes - (allocation.TotalBytes % TestPatterns.WordSize);
        long words = usableBytes / TestPatterns.WordSize;
        // Capping at the word count gives every worker at least one word: 24 bytes and 8 threads
        // give 3 workers of 8 bytes each.
        int workerCount = (int)Math.Clamp(options.ThreadCount, 1, Math.Max(1L, words));

        // This is the denominator for the percentage. 1 GB, patterns of 1 and 2 iterations, and 3
        // passes give 9 GB.
        long totalWorkBytes = WorkBytes(usableBytes, patterns) * passCount;
        RunState state = new(passCount);
        ProgressPump pump = new(progress, totalWorkBytes, clock, passCount, state);
        List<SegmentedBuffer> slices = BuildSlices(allocation.Buffers, usableBytes, workerCount);

        List<MemoryTestPassResult> passResults = new(passCount);
        for (int passIndex = 1; passIndex <= passCount; passIndex++)
        {
            // An abort in one pass skips every later pass. The caller's token is only checked here
            // between passes, or through the linked source within a pass.
            if (ct.IsCancellationRequested || state.AbortReason is not null)
            {
                break;
            }

            long passStartTicks = Stopwatch.GetTimestamp();
            using CancellationTokenSource passSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Thread[] workers = new Thread[slices.Count];
            for (int i = 0; i < slices.Count; i++)
            {
                // These copies are required because the lambda would otherwise see i after it
                // changes. passIndex itself is captured, which is correct only because all threads
                // join before it increments.
                SegmentedBuffer slice = slices[i];
                int worker = i;
                Thread thread = new(() => RunPassWorker(slice, passIndex, options, state, pump, passSource))
                {
                    IsBackground = true,
                    Name = "MemoryTest-" + passIndex.ToString(CultureInfo.InvariantCulture) + "-" + worker.ToString(CultureInfo.InvariantCulture),
                };
                workers[i] = thread;
                thread.Start();
            }

            foreach (Thread thread in workers)
            {
                // Join has no timeout, so a pass ends only when every slice has stopped.
                thread.Join();
            }

            TimeSpan passElapsed = Stopwatch.GetElapsedTime(passStartTicks);
            // The counters are read after the join, so no worker can still be adding to them.
            long passBytes = Interlocked.Read(in state.PassBytes[passIndex - 1]);
            long passErrors = Interlocked.Read(in state.PassErrors[passIndex - 1]);
            // The rate is in MB/s: 2048 MB in 4 s gives 512.
            double passRate = passElapsed.TotalSeconds > 0 ? passBytes / (1024.0 * 1024.0) / passElapsed.TotalSeconds : 0;
            // A pass stopped by cancel or abort still gets a row with its partial bytes, and it is
            // counted in CompletedPasses.
            passResults.Add(new MemoryTestPassResult(passIndex, passBytes, passErrors, passElapsed, passRate, passErrors == 0));
            // This forced report guarantees every pass ends with a final update, even inside the
            // throttle window.
            pump.Report(passIndex, patterns[patterns.Count - 1], force: true);
        }

        TimeSpan elapsed = clock.Elapsed;
        long bytesTested = Interlocked.Read(in state.BytesTested);
        long errorCount = Interlocked.Read(in state.ErrorCount);
        bool aborted = state.AbortReason is not null;
        // Abort outranks cancellation, so a run is never reported as both.
        bool cancelled = ct.IsCancellationRequested && !aborted;
        double megabytesPerSecond = elapsed.TotalSeconds > 0 ? bytesTested / (1024.0 * 1024.0) / elapsed.TotalSeconds : 0;

        List<MemoryTestError> errors;
        lock (state.ErrorLock)
        {
            // The lock matches RecordError. Workers are done by now, but the copy keeps the result
            // separate from the live list.
            errors = [.. state.Errors];
        }

        // Not queried before every pass completed: WMI access must stay out of the
        // test's hot path entirely.
        EccInfo ecc;
        try
        {
            ecc = _eccDetector.Detect();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ecc = new EccInfo(null, "ECC status is unavailable.");
        }

        return new MemoryTestResult
        {
            Passed = errorCount == 0 && !cancelled && !aborted,
            Cancelled = cancelled,
            Aborted = aborted,
            AbortReason = aborted ? state.AbortReason : null,
            AllocationNote = allocation.Complete ? null : allocation.AbortReason,
            LockedBytes = allocation.LockedBytes,
            IsFullyLocked = allocation.IsFullyLocked,
            LockNote = allocation.LockNote,
            RequestedBytes = requestedBytes,
            AllocatedBytes = allocation.TotalBytes,
            BytesTested = bytesTested,
            ThreadCount = slices.Count,
            Passes = passCount,
            CompletedPasses = passResults.Count,
            Elapsed = elapsed,
            MegabytesPerSecond = megabytesPerSecond,
            TotalErrorCount = errorCount,
            Errors = errors,
            PassResults = passResults,
            EccDetected = ecc.EccDetected ?? false,
            EccNote = ecc.Note,
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.Now,
        };
    }

    private void RunPassWorker(
        SegmentedBuffer slice,
        int pass,
        MemoryTestOptions options,
        RunState state,
        ProgressPump pump,
        CancellationTokenSource passSource)
    {
        // Each pass creates new threads, so the priority has to be set again every time.
        if (options.LowPriority)
        {
            TrySetBelowNormalPriority();
        }

        CancellationToken cancellation = passSource.Token;
        IReadOnlyList<MemoryTestPattern> patterns = options.Patterns;
        Stopwatch workerClock = Stopwatch.StartNew();
        // Starting at 0 means the first free-memory sample is taken only after 250 ms of work.
        long nextMemoryCheckMilliseconds = 0;

        try
        {
            foreach (MemoryTestPattern pattern in patterns)
            {
                int iterations = TestPatterns.IterationCount(pattern);
                for (int iteration = 0; iteration < iterations; iteration++)
                {
                    // The slice is worked in 4 MB steps: a 10 MB slice runs as 4, 4 and 2 MB.
                    for (long start = 0; start < slice.Length; start += ProgressChunkBytes)
                    {
                        // Cancellation is seen only between steps, so each worker may finish up to
                        // 4 MB first.
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        if (workerClock.ElapsedMilliseconds - nextMemoryCheckMilliseconds >= LowMemoryCheckMilliseconds)
                        {
                            nextMemoryCheckMilliseconds = workerClock.ElapsedMilliseconds;
                            // Every worker samples on its own clock, so N workers mean up to N
                            // probes every 250 ms.
                            if (IsLowMemory())
                            {
                                // Only the first abort reason is kept. Cancelling the pass source
                                // stops the sibling workers.
                                state.Abort("Free physical memory fell below 128 MB; the test was stopped to keep the system responsive.");
                                passSource.Cancel();
                                return;
                            }
                        }

                        long length = Math.Min(ProgressChunkBytes, slice.Length - start);
                        // Fill and Verify must receive the same pass, iteration and seed, or every
                        // word would report a fault.
                        TestPatterns.Fill(slice, start, length, pattern, pass, iteration, TestPatterns.DefaultSeed);
                        TestPatterns.Verify(
                            slice,
                            start,
                            length,
                            pattern,
                            pass,
                            iteration,
                            TestPatterns.DefaultSeed,
                            error => state.RecordError(pass, error));

                        // A step counts as tested only after it has been verified.
                        Interlocked.Add(ref state.BytesTested, length);
                        Interlocked.Add(ref state.PassBytes[pass - 1], length);
                        pump.Report(pass, pattern, force: false);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled between the pattern loop's own checks; the slice stops and the
            // run reports the cancellation.
        }
        catch (Exception ex)
        {
            // The worker owns no console, so failures are surfaced through the raw
            // Console.Error stream and the test is aborted — losing one slice would
            // silently reduce coverage.
            Console.Error.WriteLine($"Memory test worker failed: {ex}");
            state.Abort("A memory test worker stopped unexpectedly; the test was aborted.");
            try
            {
                // An exception from Cancel is swallowed so the worker still exits normally.
                passSource.Cancel();
            }
            catch (Exception)
            {
            }
        }
    }

    private bool IsLowMemory()
    {
        long available = _memoryInfo.AvailablePhysicalBytes;
        // A reading of 0 is probe failure, not empty memory. The floor is the same 128 MB the
        // allocator uses.
        return available > 0 && available < BufferSizing.MinimumFreeBytes;
    }

    /// <summary>
    /// Demotes the calling worker thread so interactive work stays responsive.
    /// </summary>
    private static void TrySetBelowNormalPriority()
    {
        try
        {
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        }
        catch (Exception ex) when (ex is ThreadStateException or PlatformNotSupportedException)
        {
            // Environments that forbid relaxing priority (restricted sandboxes, or a thread
            // that already exited) simply keep the default priority; the test is unaffected.
        }
    }

    private static long WorkBytes(long usableBytes, IReadOnlyList<MemoryTestPattern> patterns)
    {
        long perPass = 0;
        foreach (MemoryTestPattern pattern in patterns)
        {
            // The count is the number of buffer sweeps per pass: iteration counts of 1, 1 and 4
            // give 6.
            perPass += TestPatterns.IterationCount(pattern);
        }

        return usableBytes * perPass;
    }

    private static List<SegmentedBuffer> BuildSlices(IReadOnlyList<ITestBuffer> buffers, long usableBytes, int threadCount)
    {
        List<SegmentedBuffer> slices = new(threadCount);
        // Each slice stays word-aligned and the last one takes the rest: 1000 bytes over 3 threads
        // gives 328, 328 and 344.
        long baseSlice = usableBytes / threadCount;
        baseSlice -= baseSlice % TestPatterns.WordSize;
        long remainder = usableBytes - (baseSlice * threadCount);
        long offset = 0;
        for (int i = 0; i < threadCount; i++)
        {
            long length = i == threadCount - 1 ? baseSlice + remainder : baseSlice;
            // Fewer slices than threads can be built, which is why the result reports
            // slices.Count.
            if (length <= 0)
            {
                break;
            }

            // Slices are contiguous and never overlap, measured in the concatenated space of all
            // buffers.
            slices.Add(new SegmentedBuffer(buffers, offset, length));
            offset += length;
        }

        return slices;
    }

    private static MemoryTestResult Stopped(
        DateTimeOffset startedAt,
        Stopwatch clock,
        long requestedBytes,
        MemoryTestOptions options,
        string reason,
        bool cancelled)
    {
        return new MemoryTestResult
        {
            Passed = false,
            Cancelled = cancelled,
            Aborted = !cancelled,
            AbortReason = reason,
            RequestedBytes = requestedBytes,
            AllocatedBytes = 0,
            BytesTested = 0,
            ThreadCount = options.ThreadCount,
            Passes = options.Passes,
            CompletedPasses = 0,
            Elapsed = clock.Elapsed,
            MegabytesPerSecond = 0,
            TotalErrorCount = 0,
            EccNote = "ECC status was not queried because the test did not run.",
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.Now,
        };
    }

    /// <summary>
    /// Shared mutable state of a run. Counters are only touched through Interlocked
    /// and the error list is taken under a lock.
    /// </summary>
    private sealed class RunState
    {
        /// <summary>
        /// These are fields rather than properties, because Interlocked needs a ref to them.
        /// </summary>
        internal long BytesTested;
        internal long ErrorCount;
        internal string? AbortReason;

        internal RunState(int passes)
        {
            PassBytes = new long[passes];
            PassErrors = new long[passes];
        }

        internal List<MemoryTestError> Errors { get; } = new(MaxRetainedErrors);

        internal object ErrorLock { get; } = new();

        internal long[] PassBytes { get; }

        internal long[] PassErrors { get; }

        internal void RecordError(int pass, MemoryTestError error)
        {
            // The counters rise before the cap check, so TotalErrorCount can exceed the 1000
            // faults kept.
            Interlocked.Increment(ref ErrorCount);
            Interlocked.Increment(ref PassErrors[pass - 1]);
            lock (ErrorLock)
            {
                if (Errors.Count < MaxRetainedErrors)
                {
                    Errors.Add(error);
                }
            }
        }

        internal void Abort(string reason)
        {
            // The first reason wins; later calls change nothing.
            Interlocked.CompareExchange(ref AbortReason, reason, null);
        }
    }

    /// <summary>Formats and throttles progress reports shared by all worker threads.</summary>
    private sealed class ProgressPump
    {
        private readonly IProgress<MemoryTestProgress>? _progress;
        private readonly long _totalWorkBytes;
        private readonly Stopwatch _clock;
        private readonly int _totalPasses;
        private readonly RunState _state;
        private readonly long _intervalTicks;
        private long _lastReportTicks;

        internal ProgressPump(IProgress<MemoryTestProgress>? progress, long totalWorkBytes, Stopwatch clock, int totalPasses, RunState state)
        {
            _progress = progress;
            _totalWorkBytes = totalWorkBytes;
            _clock = clock;
            _totalPasses = totalPasses;
            _state = state;
            // This converts the interval to Stopwatch ticks: a 10,000,000 Hz clock gives
            // 2,000,000. The value is at least 1.
            _intervalTicks = Math.Max(1L, Stopwatch.Frequency * ProgressIntervalMilliseconds / 1000);
        }

        internal void Report(int pass, MemoryTestPattern pattern, bool force)
        {
            if (_progress is null)
            {
                return;
            }

            long now = _clock.ElapsedTicks;
            long last = Interlocked.Read(ref _lastReportTicks);
            if (!force && now - last < _intervalTicks)
            {
                return;
            }

            // Only one thread reports per interval. Forced reports come after all workers have
            // joined, so they cannot lose this exchange.
            if (Interlocked.CompareExchange(ref _lastReportTicks, now, last) != last)
            {
                // Another thread claimed this interval first.
                return;
            }

            long bytesTested = Interlocked.Read(ref _state.BytesTested);
            long errorCount = Interlocked.Read(ref _state.ErrorCount);
            TimeSpan elapsed = _clock.Elapsed;
            double seconds = elapsed.TotalSeconds;
            double speed = seconds > 0 ? bytesTested / (1024.0 * 1024.0) / seconds : 0;
            // The percentage is capped at 100 and is 0 when there is no work.
            double percent = _totalWorkBytes > 0 ? Math.Min(100.0, bytesTested * 100.0 / _totalWorkBytes) : 0;
            _progress.Report(new MemoryTestProgress(
                bytesTested,
                _totalWorkBytes,
                percent,
                speed,
                elapsed,
                pass,
                _totalPasses,
                errorCount,
                pattern));
        }
    }
}
