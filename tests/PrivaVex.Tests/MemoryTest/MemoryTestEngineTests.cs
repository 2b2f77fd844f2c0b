/*
 * Runs MemoryTestEngine against in-memory fakes. ArrayBuffer stands in for reserved RAM and can
 * flip chosen bits on read, and FakeAllocator hands back fixed buffers and records the size
 * requested. FakeEcc and FakeMemoryInfo supply fixed ECC and memory figures. The tests check error
 * details, byte and pass accounting, allocation fallback and failure, cancellation, and the error
 * CSV.
 */
using PrivaVex.MemoryTest.Models;
using PrivaVex.MemoryTest.Services;
using Xunit;

namespace PrivaVex.Tests.MemoryTest;

public sealed class MemoryTestEngineTests
{
    /// <summary>Word-array buffer; a read at <see cref="FlipOffset"/> comes back with <see cref="FlipMask"/> flipped.</summary>
    internal sealed class ArrayBuffer(long length, ulong baseAddress) : ITestBuffer
    {
        /// <summary>
        /// Holds one ulong per 8 bytes; byte offsets are divided by 8 to index a word.
        /// </summary>
        private readonly ulong[] _words = new ulong[length / 8];

        public long FlipOffset { get; init; } = -1;
        public ulong FlipMask { get; init; }
        public Action? OnFirstWrite { get; set; }

        public long Length => length;
        public long BaseOffset => 0;
        public ulong AddressOf(long offset) => baseAddress + (ulong)offset;
        /// <summary>
        /// The flip is applied on every read of FlipOffset, not stored, so each verify of that word
        /// sees the same fault. FlipOffset defaults to -1, so no real offset matches it.
        /// </summary>
        public ulong Read(long offset) => _words[offset / 8] ^ (offset == FlipOffset ? FlipMask : 0);

        public void Write(long offset, ulong value)
        {
            // OnFirstWrite runs once and is then cleared, letting a test act at the moment the
            // first pattern word is written.
            OnFirstWrite?.Invoke();
            OnFirstWrite = null;
            _words[offset / 8] = value;
        }
    }

    private sealed class FakeAllocator(params ITestBuffer[] buffers) : IMemoryAllocator
    {
        public long DefaultBufferSizeBytes => buffers.Sum(b => b.Length);
        public long Requested { get; private set; }

        public MemoryAllocationResult Allocate(long totalBytes, CancellationToken ct = default)
        {
            Requested = totalBytes;
            long total = buffers.Sum(b => b.Length);
            // Succeeds when the buffers together cover the request. With no buffers the total is
            // 0, which fails any positive request and carries the abort reason.
            return new MemoryAllocationResult(buffers, total, total >= totalBytes, total >= totalBytes ? null : "Nothing could be reserved.");
        }
    }

    private sealed class FakeEcc(EccInfo? info) : IEccDetector
    {
        /// <summary>
        /// A null EccInfo makes Detect throw, which stands for a failed ECC query.
        /// </summary>
        public EccInfo Detect() => info ?? throw new InvalidOperationException("WMI is down");
    }

    private sealed class FakeMemoryInfo : ISystemMemoryInfo
    {
        public long TotalPhysicalBytes => 16L << 30;
        public long AvailablePhysicalBytes => 8L << 30;
    }

    private static MemoryTestEngine Engine(IMemoryAllocator allocator, IEccDetector? ecc = null) =>
        new(allocator, ecc ?? new FakeEcc(new EccInfo(false, "No ECC-capable memory detected.")), new FakeMemoryInfo());

    [Fact]
    public async Task RunAsync_FlippedBit_ReportsOffsetExpectedAndActual()
    {
        var first = new ArrayBuffer(4096, 0x10000);
        var second = new ArrayBuffer(4096, 0x90000) { FlipOffset = 72, FlipMask = 0x10 };
        var options = new MemoryTestOptions { BufferSizeBytes = 8192, Passes = 1, Patterns = [MemoryTestPattern.OwnAddress], ThreadCount = 2 };

        MemoryTestResult result = await Engine(new FakeAllocator(first, second)).RunAsync(options);

        Assert.False(result.Passed);
        Assert.Equal(2, result.TotalErrorCount); // one per OwnAddress iteration
        MemoryTestError error = result.Errors[0];
        // Offsets run across all buffers, so the second buffer's word 72 is global offset 4096 +
        // 72, while Address uses that buffer's own base.
        Assert.Equal(4096 + 72, error.Offset);
        Assert.Equal(0x90000UL + 72, error.Address);
        Assert.Equal(0x90000UL + 72, error.Expected);
        // Addition binds tighter than ^, so this is (0x90000 + 72) with bit 0x10 flipped, matching
        // the mask applied on read.
        Assert.Equal(0x90000UL + 72 ^ 0x10, error.Actual);
        Assert.Equal(0x10UL, error.DiffMask);
        // The second OwnAddress iteration expects the complemented address, which is why the same
        // stuck bit gives a second error.
        Assert.Equal(~(0x90000UL + 72), result.Errors[1].Expected);
        Assert.False(result.PassResults[0].Passed);
    }

    [Fact]
    public void Run_CleanBuffer_PassesEveryPatternOverEveryPass()
    {
        var options = new MemoryTestOptions { BufferSizeBytes = 8192, Passes = 2, Patterns = PatternNames.Selectable, ThreadCount = 3 };

        MemoryTestResult result = Engine(new FakeAllocator(new ArrayBuffer(8192, 0x4000))).Run(options);

        // Each iteration sweeps the whole buffer once, so bytes tested = buffer size × iterations
        // summed over the selectable patterns × passes.
        long sweeps = PatternNames.Selectable.Sum(TestPatterns.IterationCount);
        Assert.True(result.Passed);
        Assert.Equal(0, result.TotalErrorCount);
        Assert.Equal(2, result.CompletedPasses);
        Assert.Equal(8192 * sweeps * 2, result.BytesTested);
        Assert.Equal(3, result.ThreadCount);
        Assert.Equal("No ECC-capable memory detected.", result.EccNote);
    }

    [Fact]
    public void Run_ZeroSize_AsksAllocatorForItsDefault_AndFailingEccReadsUnavailable()
    {
        var allocator = new FakeAllocator(new ArrayBuffer(64, 0));

        // Options left at size zero make the engine ask the allocator for DefaultBufferSizeBytes,
        // here 64. An ECC detector that throws yields the unavailable note instead of failing the
        // run.
        MemoryTestResult result = Engine(allocator, new FakeEcc(null)).Run(new MemoryTestOptions { Patterns = [MemoryTestPattern.RandomBlock] });

        Assert.Equal(64, allocator.Requested);
        Assert.True(result.Passed);
        Assert.Equal("ECC status is unavailable.", result.EccNote);
    }

    [Fact]
    public void Run_NothingAllocated_IsAbortedWithTheAllocatorsReason()
    {
        MemoryTestResult result = Engine(new FakeAllocator()).Run(new MemoryTestOptions { BufferSizeBytes = 4096 });

        Assert.True(result.Aborted);
        Assert.False(result.Passed);
        Assert.Equal("Nothing could be reserved.", result.AbortReason);
    }

    [Fact]
    public void Run_CancelledMidPass_IsStoppedNotPassed()
    {
        using var cts = new CancellationTokenSource();
        // Cancel fires inside the first write, so the token is already cancelled while the first
        // sweep is still running.
        var buffer = new ArrayBuffer(8192, 0) { OnFirstWrite = cts.Cancel };
        var options = new MemoryTestOptions { BufferSizeBytes = 8192, Passes = 3, Patterns = [MemoryTestPattern.OwnAddress], ThreadCount = 1 };

        MemoryTestResult result = Engine(new FakeAllocator(buffer)).Run(options, null, cts.Token);

        Assert.True(result.Cancelled);
        Assert.False(result.Passed);
        // One of three passes is counted and exactly one full sweep of bytes, so cancellation is
        // seen between sweeps, not in the middle of one.
        Assert.Equal(1, result.CompletedPasses);
        Assert.Equal(8192, result.BytesTested); // the first sweep finishes, the second never starts
    }

    [Fact]
    public void ExportErrorsCsv_WritesHeaderAndOneRowPerError()
    {
        var result = new MemoryTestResult { Errors = [new MemoryTestError(16, 0x1010, 1, MemoryTestPattern.WalkingOnesZeros, 0xFF, 0xFB)] };
        string path = Path.Combine(Path.GetTempPath(), "privavex-ram-" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            result.ExportErrorsCsv(path);

            // Offsets are decimal, while addresses and words are 16-digit uppercase hex with 0x.
            // DiffMask is expected XOR actual: 0xFF ^ 0xFB = 0x04.
            Assert.Equal(
                ["Offset,Address,Pass,Pattern,Expected,Actual,DiffMask",
                 "16,0x0000000000001010,1,WalkingOnesZeros,0x00000000000000FF,0x00000000000000FB,0x0000000000000004"],
                File.ReadAllLines(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
