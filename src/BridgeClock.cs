using System.Diagnostics;

/// <summary>
/// The clock every timed part of the bridge shares: the link's thread, the core's countdowns and the
/// UI all compare times from it, so it must be monotonic and safe to read from any thread.
/// </summary>
public static class BridgeClock
{
    /// <summary>Seconds on the monotonic clock. Only differences mean anything.</summary>
    public static double Now { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }
}
