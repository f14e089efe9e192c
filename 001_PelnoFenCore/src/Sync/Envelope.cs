/*
 * Positional record carrying a group identifier, its key, and a version that defaults to 1.
 */
using System.Security.Cryptography;

namespace PelnoFen.Core.Sync;

/// <summary>
/// Holds a sync group's key; its text form hides the contents.
/// </summary>
public sealed record Envelope(string GroupId, string Key, int Version = 1)
{
    /// <summary>
    /// A fixed string replaces the record's generated property listing, so Version is hidden too.
    /// </summary>
    public override string ToString() => "Envelope(***)";
}
