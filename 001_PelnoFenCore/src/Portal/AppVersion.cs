namespace PelnoFen.Core.Portal;

/// <summary>Dotted numeric version names ("1.4.2").</summary>
public static class AppVersion
{
    /// <summary>Sign of a − b part by part (missing parts count 0), or null when either is not a version.</summary>
    public static int? Compare(string? a, string? b)
    {
        if (Parts(a) is not { } x || Parts(b) is not { } y) return null;
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    public static bool Same(string? a, string? b) => Compare(a, b) == 0;

    private static int[]? Parts(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var parts = version.Trim().Split('.');
        var result = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out result[i])) return null;
        return result;
    }
}
