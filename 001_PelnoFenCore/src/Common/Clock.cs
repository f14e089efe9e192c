/*
 * Reads the system clock as milliseconds since the Unix epoch in UTC.
 */
namespace PelnoFen.Core.Common
{
    /// Time stamp (Unix milliseconds, UTC)
    public static class Clock
    {
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
