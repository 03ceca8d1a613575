using System.Collections.Concurrent;

namespace WoTFileReader.ReplayData
{
    /// <summary>Counts from an import run.</summary>
    public class ImportSummary
    {
        public int Found;
        public int Skipped;
        public int Ok;
        public int Incomplete;
        public int Failed;
        /// <summary>
        /// Failures already on record count toward Failed but not here, so they alone do not make
        /// Changed true.
        /// </summary>
        public int NewlyFailed;
        public int Removed;
        public int KnownFailed;
        /// <summary>
        /// Errors is a concurrent queue so that workers can add messages in parallel. The int
        /// counters are plain fields.
        /// </summary>
        public ConcurrentQueue<string> Errors { get; } = new();
        public TimeSpan Elapsed;

        /// <summary>How many replays were handled, combining fresh and carried-over outcomes.</summary>
        public int Processed => Ok + Incomplete + Failed;

        /// <summary>Whether this import changed the record.</summary>
        public bool Changed => Ok + Incomplete + NewlyFailed + Removed > 0;
    }

    /// <summary>Progress of an import run for the UI.</summary>
    public readonly record struct ImportProgress(int Found, int Skipped, int Total, int Processed, int Failed);
}
