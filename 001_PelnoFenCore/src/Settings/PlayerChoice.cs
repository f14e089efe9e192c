namespace PelnoFen.Core.Settings;

/// <summary>
/// A player setting is "builtin", "builtin_sw" (built-in with software decoding) or
/// "external:" followed by the program's path.
/// </summary>
public static class PlayerChoice
{
    const string Prefix = "external:";

    public static string External(string path) => Prefix + path;

    /// <summary>The external program's path, or null for a built-in player.</summary>
    public static string? ExternalProgram(string? choice) =>
        choice is not null && choice.StartsWith(Prefix, StringComparison.Ordinal) ? choice[Prefix.Length..] : null;
}
