namespace PelnoFen.Core.Domain;

/// <summary>The kinds of content a catalog, favourite or history entry can be.</summary>
public enum ContentType { Live, Radio, Movie, Series, Episode }

public static class ContentTypes
{
    /// <summary>The stable lower-case key of a type (`live`, `movie`, `series`, …).</summary>
    public static string Key(ContentType type) => type.ToString().ToLowerInvariant();
}
