/*
 * Accumulates per-key temperature statistics (minimum, maximum, sample count and an average)
 * behind one lock, so updates and reads from different threads see whole buckets. Readings enter
 * through either Update overload, which drops missing, NaN and infinite values, and leave as
 * immutable entries built by ToEntry through Get or Snapshot. When an averaging window is set, the
 * average covers only recent samples, while minimum, maximum and count stay session-wide. ResetAll
 * clears every bucket and restarts SessionStart; Reset removes one key and leaves SessionStart
 * unchanged.
 */
namespace PrivaVex.Thermal.Services;

public sealed record SensorStatisticsEntry(
    string Key,
    double Minimum,
    double Maximum,
    double Average,
    int Count);

public sealed class SensorStatistics
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Bucket> _buckets = new(StringComparer.Ordinal);

    public SensorStatistics(int averagingWindowSeconds = 0)
    {
        // Zero or a negative value turns windowing off, and ToEntry then uses the all-time mean.
        AveragingWindowSeconds = averagingWindowSeconds > 0 ? averagingWindowSeconds : 0;
        SessionStart = DateTime.Now;
    }

    public int AveragingWindowSeconds { get; }

    public DateTime SessionStart { get; private set; }

    public bool IsEmpty
    {
        get
        {
            lock (_gate)
            {
                return _buckets.Count == 0;
            }
        }
    }

    public void Update(Models.SensorReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        Update(SensorKey.For(reading), reading.Celsius, reading.Timestamp);
    }

    public void Update(string key, double? celsius, DateTime timestamp)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        if (celsius is not { } value || double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }

        lock (_gate)
        {
            if (!_buckets.TryGetValue(key, out var bucket))
            {
                // A bucket is created only after a value passes the filter above, so it gets its
                // first sample right away.
                bucket = new Bucket { LastTimestamp = timestamp };
                _buckets[key] = bucket;
            }

            if (value < bucket.Minimum)
            {
                bucket.Minimum = value;
            }

            if (value > bucket.Maximum)
            {
                bucket.Maximum = value;
            }

            bucket.Sum += value;
            bucket.Count++;
            // Readings that arrive out of order never move LastTimestamp backwards, so the window
            // cutoff only advances.
            if (timestamp > bucket.LastTimestamp)
            {
                bucket.LastTimestamp = timestamp;
            }

            if (AveragingWindowSeconds > 0)
            {
                bucket.Window.Enqueue(new Sample(timestamp, value));
                bucket.WindowSum += value;
                // The cutoff is measured from the newest reading's timestamp, not the wall clock.
                // With a 10-second window and samples at 0 s, 5 s and 12 s, the cutoff is 2 s, so
                // the 0 s sample is dropped and the average covers 5 s and 12 s.
                var cutoff = bucket.LastTimestamp.AddSeconds(-AveragingWindowSeconds);
                // Keeping at least one sample means a long gap between readings never empties the
                // window and leaves the average undefined.
                while (bucket.Window.Count > 1 && bucket.Window.Peek().Timestamp < cutoff)
                {
                    bucket.WindowSum -= bucket.Window.Dequeue().Value;
                }
            }
        }
    }

    public bool Reset(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        lock (_gate)
        {
            return _buckets.Remove(key);
        }
    }

    public void ResetAll()
    {
        lock (_gate)
        {
            _buckets.Clear();
            SessionStart = DateTime.Now;
        }
    }

    public SensorStatisticsEntry? Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        lock (_gate)
        {
            return _buckets.TryGetValue(key, out var bucket) && bucket.Count > 0
                ? ToEntry(key, bucket)
                : null;
        }
    }

    public IReadOnlyDictionary<string, SensorStatisticsEntry> Snapshot()
    {
        lock (_gate)
        {
            var snapshot = new Dictionary<string, SensorStatisticsEntry>(_buckets.Count, StringComparer.Ordinal);
            foreach (var pair in _buckets)
            {
                if (pair.Value.Count > 0)
                {
                    snapshot[pair.Key] = ToEntry(pair.Key, pair.Value);
                }
            }

            return snapshot;
        }
    }

    private SensorStatisticsEntry ToEntry(string key, Bucket bucket)
    {
        // With windowing on, the average comes from the window's running sum, while Minimum,
        // Maximum and Count still come from the whole session.
        var average = AveragingWindowSeconds > 0 && bucket.Window.Count > 0
            ? bucket.WindowSum / bucket.Window.Count
            : bucket.Sum / bucket.Count;
        return new SensorStatisticsEntry(key, bucket.Minimum, bucket.Maximum, average, bucket.Count);
    }

    private sealed class Bucket
    {
        /// <summary>
        /// The infinity starting values let the first real reading become both the minimum and the
        /// maximum.
        /// </summary>
        public double Minimum { get; set; } = double.PositiveInfinity;

        public double Maximum { get; set; } = double.NegativeInfinity;

        public double Sum { get; set; }

        public int Count { get; set; }

        public DateTime LastTimestamp { get; set; }

        public Queue<Sample> Window { get; } = new();

        public double WindowSum { get; set; }
    }

    private readonly record struct Sample(DateTime Timestamp, double Value);
}
